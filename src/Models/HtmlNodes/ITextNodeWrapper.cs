namespace DalvaNo.HtmlArk.Models.HtmlNodes
{
}
