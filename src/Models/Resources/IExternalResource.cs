namespace DalvaNo.HtmlArk.Models.Resources
{
}
