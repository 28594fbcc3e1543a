/*
 * Tracks progress through a multi-page print job identified by a uid. The page index counts up
 * from zero, and each advance moves a five-minute expiry window forward from the current UTC time.
 */
namespace BrineRex.Support;

public class OrderedPrintJobContext
{
    public OrderedPrintJobContext(int totalPages, string uid)
    {
        TotalPages = totalPages;
        Uid = uid;
        Timeout = DateTime.UtcNow.AddMinutes(5);
    }

    public int CurrentIndex { get; private set; } = 0;
    public int TotalPages { get; }
    public string Uid { get; }
    private DateTime Timeout { get; set; }

    public void IncrementIndex()
    {
        CurrentIndex++;

        Timeout = DateTime.UtcNow.AddMinutes(5);
    }
    public bool IsExpired => DateTime.UtcNow > Timeout;
}
