/*
 * Scans a chosen file for unreadable regions by reading it in 2048-byte blocks on a worker thread
 * and counting blocks whose read throws an IOException or returns nothing. Start_Click owns the
 * cancellation source and launches Scan. Every 64 blocks, and on the last one, Scan marshals
 * progress, timing, speed and a 48×24 block map onto the UI thread. Render turns that map into a
 * bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RendaZo.Localization;

namespace RendaZo.App;


public partial class SectorTestWindow : Window
{
    string? _path;
    /// <summary>
    /// Belongs to the scan in progress; starting a new scan cancels the previous one through this
    /// field before replacing it.
    /// </summary>
    CancellationTokenSource? _cts;
    public SectorTestWindow() => InitializeComponent();

    void Select_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog{Filter=DialogFilters.AllFiles};
        if (d.ShowDialog(this) is true) { _path=d.FileName; StatusText.Text=_path; }
    }

    async void Start_Click(object sender, RoutedEventArgs e)
    {
        // If no existing file is selected, the picker opens first; cancelling it leaves the path
        // empty and nothing starts.
        if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path)) { Select_Click(sender,e); if(string.IsNullOrWhiteSpace(_path)) return; }
        _cts?.Cancel();
        var cancel=new CancellationTokenSource(); _cts=cancel;
        var token=cancel.Token;
        // Copied to a local so picking another file during a scan does not change the file being
        // read.
        var path=_path;
        var started=DateTime.UtcNow;
        // Cancellation is expected when a newer scan replaces this one, so it is swallowed. Any
        // other failure, such as the file being unopenable, is shown in a message box.
        try { await Task.Run(()=>Scan(path!,token,started),token); }
        catch(OperationCanceledException){}
        catch(Exception ex){ MessageBox.Show(this,ex.Message,L.T("App.Title"),MessageBoxButton.OK,MessageBoxImage.Error); }
    }

    void Scan(string path,CancellationToken token,DateTime started)
    {
        using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
        // The block count rounds up and is at least 1. For example, 5000 bytes gives
        // (5000+2047)/2048 = 3 blocks, and an empty file gives 1 block whose read returns 0, so it
        // counts as bad.
        long length=s.Length; long total=Math.Max(1,(length+2047)/2048); int bad=0;
        var buffer=new byte[2048]; var colors=new byte[1152];
        for(long i=0;i<total;i++)
        {
            token.ThrowIfCancellationRequested();
            // The offset is reset on every block, so a failed read cannot shift the offsets of
            // later blocks.
            s.Position=i*2048;
            bool ok=true;
            try{ if(s.Read(buffer,0,buffer.Length)<=0) ok=false; }
            catch(IOException){ ok=false; }
            if(!ok) bad++;
            // Blocks are spread over 1152 cells. With more blocks than cells, several share a cell
            // and the latest one wins. With fewer blocks, some cells keep 0 and draw gray.
            colors[(int)(i*1152/total)] = ok?(byte)1:(byte)3;
            if(i%64==0 || i+1==total)
            {
                double percent=(i+1)*100.0/total;
                var elapsed=DateTime.UtcNow-started;
                // Invoke is synchronous, so the worker waits while Render reads colors. The array
                // is therefore never written during rendering.
                Dispatcher.Invoke(()=>{
                    Progress.Value=percent;
                    DoneText.Text=$"{L.T("Test.Done")}: {i+1}";
                    TotalText.Text=$"{L.T("Test.Total")}: {total}";
                    BadText.Text=$"{L.T("Test.BadCount")}: {bad}";
                    CapText.Text=L.T("Test.Capacity")+": "+FileRow.FormatSize(length);
                    TimeText.Text=$"{L.T("Test.Elapsed")}: {elapsed:hh\\:mm\\:ss}";
                    // Throughput is bytes read so far divided by elapsed seconds, with at least 1
                    // second used as the divisor, so early updates are not inflated or divided by
                    // zero.
                    SpeedText.Text=L.T("Test.Speed")+": "+FileRow.FormatSize((long)((i+1)*2048/Math.Max(1,elapsed.TotalSeconds)))+"/s";
                    MapImage.Source=Render(colors,48,24);
                });
            }
        }
        Dispatcher.Invoke(()=>LogList.Items.Add(new{Time=DateTime.Now.ToString("T"),Name=L.T("Progress.Done")}));
    }

    static BitmapSource Render(byte[] colors,int width,int height)
    {
        // Each byte of colors becomes one Bgra32 pixel. The 1152 cells exactly fill the 48×24
        // image.
        var pixels=new byte[width*height*4];
        for(int i=0;i<colors.Length;i++)
        {
                // Code 1 is drawn green for readable blocks, 3 red for unreadable ones, and any
                // unset or other value gray.
                var color=colors[i] switch
                {
                    1 => (R:(byte)80,G:(byte)180,B:(byte)80),
                    2 => (R:(byte)220,G:(byte)180,B:(byte)40),
                    3 => (R:(byte)200,G:(byte)50,B:(byte)50),
                    _ => (R:(byte)180,G:(byte)180,B:(byte)180)
                };
                int target=i*4;
                pixels[target+0]=color.B;
                pixels[target+1]=color.G;
                pixels[target+2]=color.R;
                pixels[target+3]=255;
        }
        var image=BitmapSource.Create(width,height,96,96,System.Windows.Media.PixelFormats.Bgra32,null,pixels,width*4);
        image.Freeze();
        return image;
    }
}
