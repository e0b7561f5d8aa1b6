using System.IO;
using System.Windows.Media.Imaging;
using Reel.Media;

namespace Reel.Core;

public static class Library
{
    /// <summary>A recording on disk is handed to the library: rewritten as an ordinary MP4 where possible, then the clip described</summary>
    public static Recording? Complete(Db db, string part, string final, string source, int mode, out string note)
    {
        note = "";
        // A part file under 1 KB is treated as empty and thrown away along with its journal entry.
        if (!File.Exists(part) || new FileInfo(part).Length < 1024)
        {
            try { File.Delete(part); } catch { }
            db.JournalEnd(part);
            note = "nothing was recorded.";
            return null;
        }
        try
        {
            // if the rewrite fails, the file is kept as it was recorded rather than lost
            Remux.FromRecording(part, final);
            // The part is deleted only after the rewrite has returned without error.
            File.Delete(part);
        }
        catch (Exception e)
        {
            Log.Write($"Could not rewrite {Path.GetFileName(part)} as an ordinary MP4 ({e.Message}); keeping it as recorded.");
            // The rewrite may leave a half-written temporary file beside the final name.
            try { File.Delete(final + ".tmp.mp4"); } catch { }
            try
            {
                File.Move(part, final, overwrite: true);
                note = "Saved in its recording form because the disk had no room to tidy it; it plays, but some apps may not show its length.";
            }
            catch (Exception f) { note = f.Message; return null; }
        }
        // The journal entry is cleared only once the file has its final name, so a crash before
        // this point leaves it to be recovered at the next start.
        db.JournalEnd(part);
        return Add(db, final, source, mode);
    }

    public static Recording? Add(Db db, string file, string source, int mode, string title = "", string tags = "")
    {
        try
        {
            var r = new Recording { File = file, Title = title, Tags = tags, Created = Fmt.NowMs, Size = new FileInfo(file).Length, Source = source, Mode = mode };
            if (Path.GetExtension(file).Equals(".gif", StringComparison.OrdinalIgnoreCase))
            {
                DescribeGif(r);
            }
            else
            {
                var info = Probe.Read(file);
                r.DurationMs = (long)(info.Duration * 1000);
                r.Width = info.Width;
                r.Height = info.Height;
                r.Fps = info.Fps;
                r.HasAudio = info.HasAudio;
                try
                {
                    // The thumbnail is taken one second in, or halfway through for a clip shorter
                    // than two seconds.
                    if (Exporter.Frame(file, Math.Min(1.0, info.Duration / 2)) is { } f)
                        r.Thumb = Jpeg(f.Item1, f.Item2, f.Item3, 320);
                }
                catch (Exception e) { Log.Write("Thumbnail: " + e.Message); }
            }
            // Upsert fills r.Id, which the reread depends on.
            db.Upsert(r);
            return db.Recording(r.Id);
        }
        catch (Exception e) { Log.Write("Adding " + file + " to the library: " + e.Message); return null; }
    }

    /// <summary>A GIF has no length to read; the frames' own delays add up to one</summary>
    static void DescribeGif(Recording r)
    {
        try
        {
            using var s = File.OpenRead(r.File);
            var gif = new GifBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var first = gif.Frames[0];
            r.Width = first.PixelWidth;
            r.Height = first.PixelHeight;
            long cs = 0;
            foreach (var f in gif.Frames)
                if (f.Metadata is BitmapMetadata m && m.GetQuery("/grctlext/Delay") is ushort ms) cs += ms;
            r.DurationMs = cs * 10;
            // For example, 50 frames with delays adding up to 250 hundredths give 2500 ms and 20
            // fps.
            r.Fps = cs > 0 ? gif.Frames.Count / (cs / 100.0) : 0;

            var converted = new FormatConvertedBitmap(first, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var px = new byte[r.Width * r.Height * 4];
            converted.CopyPixels(px, r.Width * 4, 0);
            r.Thumb = Jpeg(px, r.Width, r.Height, 320);
        }
        catch (Exception e) { Log.Write("Reading the GIF: " + e.Message); }
    }

    // -----------------------------------------------------------------------------------
    // pixels to a file, which WPF can also encode, so there is no second imaging library

    public static byte[] Jpeg(byte[] bgra, int w, int h, int maxWidth, int quality = 82)
    {
        // The pixels are read as Bgr32, so the alpha byte is ignored and transparent areas do not
        // darken the JPEG.
        var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, bgra, w * 4);
        if (w > maxWidth)
        {
            // Scaled down to maxWidth keeping the aspect ratio: 1920×1080 with 320 becomes
            // 320×180.
            var s = (double)maxWidth / w;
            bmp = new TransformedBitmap(bmp, new System.Windows.Media.ScaleTransform(s, s));
        }
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    public static void SavePng(byte[] bgra, int w, int h, string file)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, bgra, w * 4)));
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    // -----------------------------------------------------------------------------------
    // what an unexpected exit left behind

    /// <summary>Whatever was being recorded when the app last went away is saved as it stands; it is no more lost than that</summary>
    public static List<Recording> Recover(Db db)
    {
        var added = new List<Recording>();
        foreach (var u in db.Journal())
        {
            // An entry written by this process belongs to a recording still under way here.
            if (u.Pid == Environment.ProcessId || StillRunning(u.Pid)) continue;  // another copy may be recording it right now
            if (!File.Exists(u.Part)) { db.JournalEnd(u.Part); continue; }
            // Saved under a new name marked as recovered, so it does not take the place of a file
            // that already has the intended name.
            var final = Paths.Beside(u.Final, "(recovered)", ".mp4");
            Log.Write($"Found an interrupted recording, {Path.GetFileName(u.Part)} ({Fmt.Size(new FileInfo(u.Part).Length)}); saving what was recorded.");
            if (Complete(db, u.Part, final, u.Source, u.Mode, out var why) is { } r) added.Add(r);
            else Log.Write("The interrupted recording could not be saved: " + why);
        }
        return added;
    }

    static bool StillRunning(int pid)
    {
        // A matching process name guards against the pid having been reused by an unrelated
        // program; any failure to look it up counts as not running.
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited && p.ProcessName.Equals("Reel", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>Marks anything that has vanished from disk, which happens and is the kind of thing a library should show rather than pretend</summary>
    public static void Refresh(Db db)
    {
        foreach (var r in db.Recordings())
        {
            var gone = !File.Exists(r.File);
            if (gone != r.Missing) db.SetMissing(r.Id, gone);
        }
    }
}
