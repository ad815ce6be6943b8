/*
 * Supplies the image bytes of a product thumbnail of the given width; UiParityPreview's
 * PreviewThumbnailDataSource draws placeholders through it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Desktop
{
    public interface IThumbnailDataSource
    {
        Task<byte[]> GetThumbnailAsync(string imageUrl, int width, CancellationToken cancellationToken);
    }
}
