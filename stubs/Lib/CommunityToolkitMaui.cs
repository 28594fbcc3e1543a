/*
 * Stand-in for CommunityToolkit.Maui (not served): the builder call, IsNotNullConverter and
 * FileSaver, which writes the file into BRINEREX_SAVE_DIR (the temp folder when unset) instead of
 * asking the user where.
 */
using System.Globalization;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged and registers nothing, unlike the toolkit's call, which
        /// sets up the toolkit's services and handlers for the app.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public sealed class IsNotNullConverter : IValueConverter, IMarkupExtension<IsNotNullConverter>
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
        public IsNotNullConverter ProvideValue(IServiceProvider serviceProvider) => this;
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public sealed record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public static class FileSaver
    {
        public static async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            try
            {
                var path = Path.Combine(Environment.GetEnvironmentVariable("BRINEREX_SAVE_DIR") ?? Path.GetTempPath(), fileName);
                await using var file = File.Create(path);
                await stream.CopyToAsync(file, cancellationToken);
                return new FileSaverResult(path, null);
            }
            catch (Exception e)
            {
                return new FileSaverResult(null, e);
            }
        }
    }
}
