using System.Text.RegularExpressions;
using SixLabors.ImageSharp;

namespace LorvaZa.Companion;

// Test-only device: streams every supported image in a folder, in order, as if it were a
// slow, page-at-a-time scanner, so the scanning path can be exercised without any
// physical scanner installed.
internal static class FakeScanner
{
	public const string DeviceId = "fake:folder";
	public const string DeviceName = "Demo scanner (sample folder)";
	public const string DriverName = "fake";

	private static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png" };

	// Splits a filename on its digit runs so "Card_2" sorts before "Card_10" the way a
	// human would name them.
	private static readonly Regex DigitRun = new(@"(\d+)", RegexOptions.Compiled);

	public static List<string> ListPagesInOrder(string directory)
	{
		var files = Directory.EnumerateFiles(directory)
			.Where(f => SupportedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
			.ToList();
		// Sorting on the file name alone keeps the directory path out of the comparison.
		files.Sort((a, b) => NaturalCompare(Path.GetFileName(a), Path.GetFileName(b)));
		return files;
	}

	public static int NaturalCompare(string a, string b)
	{
		// The capturing group makes Split keep the digit runs, so they always land at odd indices.
		// "Card_2.jpg" gives ["Card_", "2", ".jpg"], and a name that starts with digits begins
		// with an empty string.
		var ap = DigitRun.Split(a);
		var bp = DigitRun.Split(b);
		int len = Math.Min(ap.Length, bp.Length);
		for (int i = 0; i < len; i++)
		{
			int cmp;
			if (i % 2 == 1)
			{
				// Odd slots hold only digits, so they compare as numbers: 2 < 10, where a text
				// compare would put "10" first.
				cmp = long.Parse(ap[i]).CompareTo(long.Parse(bp[i]));
			}
			else
			{
				cmp = string.Compare(ap[i], bp[i], StringComparison.OrdinalIgnoreCase);
			}
			if (cmp != 0)
			{
				return cmp;
			}
		}
		// All shared parts are equal here, so the name with fewer parts sorts first.
		return ap.Length.CompareTo(bp.Length);
	}

	/// <summary>Yields each supported image in <paramref name="directory"/> as JPEG bytes,
	/// in natural-sort order. The first page streams with no added delay; each following
	/// page waits 500 ms so the app sees a believable start--stop--start rhythm.
	/// A dimension of zero means the size could not be read.</summary>
	public static async IAsyncEnumerable<(int Index, byte[] Bytes, int PixelWidth, int PixelHeight)>
		StreamPagesAsync(string directory, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
	{
		const int pageDelayMs = 500;
		var files = ListPagesInOrder(directory);
		int index = 0;
		foreach (var file in files)
		{
			// Skipping the delay for the first page lets it start at once.
			if (index > 0)
			{
				await Task.Delay(pageDelayMs, ct);
			}
			// The first page has no delay to throw on cancellation, so this check makes every page
			// honour the token before any file is read.
			ct.ThrowIfCancellationRequested();
			var (bytes, width, height) = await LoadAsJpegAsync(file, ct);
			yield return (index, bytes, width, height);
			index++;
		}
	}

	/// <summary>Decodes via ImageSharp and re-encodes as JPEG. Handles PNG too. Uses the
	/// header-only Identify for JPEG sources to avoid a full decode we'd then throw away.</summary>
	private static async Task<(byte[] Bytes, int Width, int Height)> LoadAsJpegAsync(string file, CancellationToken ct)
	{
		var ext = Path.GetExtension(file);
		if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
		{
			using var image = await Image.LoadAsync(file, ct);
			using var ms = new MemoryStream();
			await image.SaveAsJpegAsync(ms, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 85 }, ct);
			return (ms.ToArray(), image.Width, image.Height);
		}

		// JPEG source — already encoded; just hand back the bytes plus the pixel size from
		// the header (cheap IdentifyAsync, no full decode).
		var bytes = await File.ReadAllBytesAsync(file, ct);
		var info = await Image.IdentifyAsync(file, ct);
		// A zero means the header gave no size, which matches the summary's rule.
		return (bytes, info?.Width ?? 0, info?.Height ?? 0);
	}
}
