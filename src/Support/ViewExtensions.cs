/*
 * Lets a view show an alert through the page that holds it.
 */
namespace BrineRex.Support;

public static class ViewExtensions
{
    public static Task DisplayAlertAsync(this Element view, string title, string message, string cancel)
    {
        var element = view;
        while (element is not null and not Page)
            element = element.Parent;

        var page = element as Page ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        return page?.DisplayAlertAsync(title, message, cancel) ?? Task.CompletedTask;
    }
}
