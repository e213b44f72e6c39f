using System.IO;
using System.Text.Json;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>
/// Pushes the per-deck slide map (positions, fingerprints, types) to the cloud and uploads
/// missing image thumbnails. Failures are only logged - a miss shows a placeholder on the
/// dashboard until the next deck sync retries.
/// </summary>
public static class SlideThumbSyncService
{
    /// <summary>JPEG width of uploaded thumbnails.</summary>
    public const int ThumbWidth = 960;

    /// <summary>
    /// Push the deck's slides to the cloud and upload any thumbnails it doesn't have yet.
    /// Never throws; failures are logged.
    /// </summary>
    public static async Task PushDeckAsync(MelrarenApiClient api, string deckId, string? rev,
        string contentFolder, string deckFolderName)
    {
        try
        {
            // Source of truth = the local playlist file (already updated by the deck sync).
            var deckPath = Path.Combine(contentFolder, "decks", deckFolderName, "deck.json");
            if (!File.Exists(deckPath))
            {
                return;
            }

            var manifest = JsonSerializer.Deserialize<PlaylistManifest>(File.ReadAllText(deckPath));
            if (manifest is null || manifest.Items.Count == 0)
            {
                return;
            }

            // Positions are manifest indexes, counted before missing files are skipped. Items 0, 1
            // and 2 with item 1 absent push positions 0 and 2.
            var slides = new List<(int Position, string Fingerprint, string Type, string AbsPath)>();
            for (var i = 0; i < manifest.Items.Count; i++)
            {
                var item = manifest.Items[i];
                var abs = Path.Combine(contentFolder, item.FileName);
                if (!File.Exists(abs))
                {
                    continue;
                }

                // If the file disappears after the Exists check, Fingerprint throws and the outer
                // catch abandons the whole push.
                slides.Add((i, SlideLabelStore.Fingerprint(abs), item.Type, abs));
            }

            if (slides.Count == 0)
            {
                return;
            }

            // The slide map goes up before any thumbnails, so it doesn't wait on uploads.
            await api.PushDeckSlidesAsync(deckId, rev, slides.Select(s => new
            {
                position = s.Position,
                fingerprint = s.Fingerprint,
                type = s.Type,
            }));

            // Only "image" slides (exact, case-sensitive match) get thumbnails.
            var missing = await api.CheckThumbsAsync(
                slides.Where(s => s.Type == "image").Select(s => s.Fingerprint));
            foreach (var slide in slides.Where(s => s.Type == "image" && missing.Contains(s.Fingerprint)))
            {
                // Caught per slide so one bad image doesn't stop the remaining uploads.
                try
                {
                    await api.UploadThumbAsync(slide.Fingerprint, MakeThumb(slide.AbsPath));
                }
                catch (Exception ex)
                {
                    // Retried on the next deck sync.
                    Log.Info($"Thumb upload for slide {slide.Position + 1} failed (dashboard shows a placeholder): {ex.Message}");
                }
            }

            // The count is what the server reported missing, including uploads that failed above.
            Log.Info($"[Cloud] Slide map pushed ({slides.Count} slides, {missing.Count} new thumbs).");
        }
        catch (Exception ex)
        {
            Log.Info("Slide map push failed (retries on next deck sync): " + ex.Message);
        }
    }

    private static byte[] MakeThumb(string imagePath)
    {
        using var src = System.Drawing.Image.FromFile(imagePath);
        // Keeps the aspect ratio: 4000x3000 becomes 960x720. The Max(1, ...) calls guard against a
        // zero width and against a very wide image rounding to height 0. Smaller images are scaled
        // up to 960 wide.
        var h = Math.Max(1, src.Height * ThumbWidth / Math.Max(1, src.Width));
        using var bmp = new System.Drawing.Bitmap(ThumbWidth, h);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, ThumbWidth, h);
        }

        var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var ms = new MemoryStream();
        using var ep = new System.Drawing.Imaging.EncoderParameters(1);
        // JPEG quality 80.
        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
        bmp.Save(ms, jpeg, ep);
        return ms.ToArray();
    }
}
