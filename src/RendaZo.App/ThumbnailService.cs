/*
 * Loads thumbnails for file rows in the background. Fill picks at most 80 non-directory rows and
 * processes them on a thread-pool thread, skipping the work in Details and List views. Host files
 * are read from disk when they have a picture extension and otherwise get a shell icon. Archive
 * entries are read only when they have a picture extension. Bytes are buffered in memory, and
 * decoding and assignment to FileRow.Thumbnail run on the given dispatcher.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RendaZo.App;

internal static class ThumbnailService
{
    /// <summary>
    /// Extensions are matched case-insensitively, so ".JPG" counts as a picture.
    /// </summary>
    static readonly HashSet<string> Pictures=new(StringComparer.OrdinalIgnoreCase){".png",".jpg",".jpeg",".bmp",".gif"};

    public static void Fill(IEnumerable<FileRow> rows,bool host,Dispatcher dispatcher)
    {
        var view=ViewPreferences.Current;
        if(view==ExplorerView.Details || view==ExplorerView.List) return;
        var batch=rows.Where(r=>!r.IsParent && !r.IsDirectory).Take(80).ToList();
        ThreadPool.QueueUserWorkItem(_=>{
            // Each row has its own try, so one unreadable or undecodable file does not stop the
            // rest of the batch.
            foreach(var item in batch) {
                try
                {
                    if(host) FillHost(item,dispatcher);
                    else FillImage(item,dispatcher);
                }
                catch(Exception) {}
            }
        });
    }

    static void FillHost(FileRow current,Dispatcher dispatcher)
    {
        string ext=Path.GetExtension(current.Name);
        if(Pictures.Contains(ext) && File.Exists(current.FullPath))
        {
            using var stream=File.OpenRead(current.FullPath);
            // The whole file is buffered in memory so the disk stream can close before decoding
            // happens later on the dispatcher.
            var copy=Copy(stream);
            ApplyDecoded(current,copy,dispatcher);
        }
        else dispatcher.BeginInvoke(()=>{ try{ current.Thumbnail=ShellIcons.ForPath(current.FullPath,true); }catch(Exception){} });
    }

    static void FillImage(FileRow current,Dispatcher dispatcher)
    {
        if(current.Entry is null || !Pictures.Contains(Path.GetExtension(current.Name))) return;
        // Entry.OpenRead takes the argument 262_144 as given; its content is buffered in the same
        // way as a host file.
        using var stream=current.Entry.OpenRead(262_144);
        var copy=Copy(stream);
        ApplyDecoded(current,copy,dispatcher);
    }

    static void ApplyDecoded(FileRow current,MemoryStream copy,Dispatcher dispatcher)
    {
        dispatcher.BeginInvoke(()=>{
            try
            {
                var decoded=DecodeStream(copy);
                if(decoded is not null) current.Thumbnail=decoded;
            }
            catch(Exception){}
            finally { copy.Dispose(); }
        });
    }

    static ImageSource? DecodeStream(Stream stream)
    {
        if(!LooksLikeImage(stream)) return null;
        var image=new BitmapImage();
        image.BeginInit();
        image.CacheOption=BitmapCacheOption.OnLoad;
        image.CreateOptions=BitmapCreateOptions.IgnoreColorProfile;
        // Decoding at a width of 96 keeps memory small while preserving aspect ratio.
        image.DecodePixelWidth=96;
        image.StreamSource=stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    static bool LooksLikeImage(Stream stream)
    {
        // Streams shorter than 8 bytes or without seeking are rejected, because the header check
        // must rewind afterwards.
        if(!stream.CanSeek || stream.Length<8) return false;
        var header=new byte[8];
        var old=stream.Position;
        int read=stream.Read(header,0,header.Length);
        // The position is restored so the decoder sees the file from its original start.
        stream.Position=old;
        if(read<4) return false;
        // Accepts PNG, BMP ("BM"), JPEG (FF D8) or GIF ("GIF") signatures; any other content
        // returns null instead of throwing.
        return header is [0x89,0x50,0x4E,0x47,..]
            || (header.Length>=2 && header[0]==0x42 && header[1]==0x4D)
            || (header.Length>=3 && header[0]==0xFF && header[1]==0xD8)
            || (header.Length>=4 && header[0]=='G' && header[1]=='I' && header[2]=='F');
    }

    static MemoryStream Copy(Stream stream)
    {
        var copy=new MemoryStream();
        stream.CopyTo(copy);
        // The copy is rewound so readers start at its first byte rather than at its end.
        copy.Position=0;
        return copy;
    }
}
