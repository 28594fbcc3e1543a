/*
 * Describes an incoming socket print job and its options, readable from JSON or from MessagePack
 * under matching snake_case keys. SocketPrintJob names the sender, receiver, target printer, file
 * string, file name and idempotency token. SocketPrintJobOptions holds the progress, rendering,
 * page-order, size override and callback settings. ToPrintJobRequestOptions turns the options into
 * the PrintJobRequestOptions channel type, which keeps only part of them.
 */
using BrineRex.ChannelData;
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketPrintJob
{
    [Key("sender_uid")]
    [JsonPropertyName("sender_uid")]
    public string SenderUid { get; set; } = string.Empty;

    [Key("receiver_uid")]
    [JsonPropertyName("receiver_uid")]
    public string ReceiverUid { get; set; } = string.Empty;

    [Key("printer_uid")]
    [JsonPropertyName("printer_uid")]
    public string PrinterUid { get; set; } = string.Empty;

    [Key("options")]
    [JsonPropertyName("options")]
    public SocketPrintJobOptions Options { get; set; } = new();

    [Key("file")]
    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [Key("file_name")]
    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = string.Empty;

    [Key("idempotency_token")]
    [JsonPropertyName("idempotency_token")]
    public string IdempotencyToken { get; set; } = string.Empty;

}

[MessagePackObject]
public class SocketPrintJobOptions
{
    [Key("page_progress")]
    [JsonPropertyName("page_progress")]
    public bool PageProgress { get; set; }

    [Key("monochrome_aa")]
    [JsonPropertyName("monochrome_aa")]
    public string MonochromeAa { get; set; } = "auto";

    [Key("resize_mode")]
    [JsonPropertyName("resize_mode")]
    public string ResizeMode { get; set;} = "stretch";

    /// <summary>
    /// Unlike the other strings this has no initializer, so it stays null when the key is absent.
    /// </summary>
    [Key("page_order_uid")]
    [JsonPropertyName("page_order_uid")]
    public string PageOrderUid { get; set; }

    /// <summary>
    /// The wire key is page_index while the property is PageOrderIndex; page_count and
    /// PageOrderCount pair up the same way.
    /// </summary>
    [Key("page_index")]
    [JsonPropertyName("page_index")]
    public int PageOrderIndex { get; set; }

    [Key("page_count")]
    [JsonPropertyName("page_count")]
    public int PageOrderCount { get; set; }

    [Key("page_order_abort_print")]
    [JsonPropertyName("page_order_abort_print")]
    public bool PageOrderAbortPrint { get; set; }

    [Key("page_order_abort_on_error")]
    [JsonPropertyName("page_order_abort_on_error")]
    public bool PageOrderAbortOnError { get; set; }

    [Key("override_size")]
    [JsonPropertyName("override_size")]
    public OverrideSizeOptions? OverrideSize { get; set; }

    [Key("print_success_call_url")]
    [JsonPropertyName("print_success_call_url")]
    public string SuccessCallUrl { get; set; } = string.Empty;

    [Key("dual_side_print")]
    [JsonPropertyName("dual_side_print")]
    public bool DualSidePrint { get; set; }

    /// <summary>
    /// Copies seven settings; the page-order uid, index, count and both abort flags are not carried
    /// into the request options. A missing OverrideSize yields null sizes, e.g. OverrideSize = null
    /// gives OverrideWidth = null and OverrideHeight = null.
    /// </summary>
    public PrintJobRequestOptions ToPrintJobRequestOptions()
    {
        return new PrintJobRequestOptions
        {
            PageProgress = PageProgress,
            MonochromeAa = MonochromeAa,
            ResizeMode = ResizeMode,
            OverrideWidth = OverrideSize?.Width,
            OverrideHeight = OverrideSize?.Height,
            SuccessCallUrl = SuccessCallUrl,
            DualSidePrint = DualSidePrint,
        };
    }

    /// <summary>
    /// Both dimensions are plain ints, so an absent key leaves 0.
    /// </summary>
    [MessagePackObject]
    public class OverrideSizeOptions
    {
        [Key("width")]
        [JsonPropertyName("width")]
        public int Width { get; set; }

        [Key("height")]
        [JsonPropertyName("height")]
        public int Height { get; set; }
    }
}
