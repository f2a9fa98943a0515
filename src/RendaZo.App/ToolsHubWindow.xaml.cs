/*
 * A WPF window that gathers the disc, USB, WIM servicing, audio, raw-sector and virtual-disk tools
 * around one optional image path and its parsed info. Each long-running action reads its text
 * boxes and check boxes into locals on the UI thread, then hands a delegate to JobScheduler.Run
 * that calls one service object with the job context. Quick queries such as WIM info, sector reads
 * and VHD attach run inline and show errors in a box or alert. Two pieces of state link later
 * calls: _lastSector lets a language change redraw the hex view, and _attachedVhd tells Detach
 * which disk Attach used.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RendaZo.Core;
using RendaZo.Formats.Dsim;
using RendaZo.Formats.Extra;
using RendaZo.Localization;
using RendaZo.Media;

namespace RendaZo.App;

public partial class ToolsHubWindow : Window
{
	/// <summary>
	/// Image supplied by the opener; the sector reader needs it to exist on disk, and VHD attach
	/// and detach fall back to it.
	/// </summary>
	private readonly string? _imagePath;

	private readonly ImageInfo? _info;

	private readonly JobScheduler _jobs;

	private readonly ImapiBurner _burner = new ImapiBurner();

	private readonly UsbWriter _usb = new UsbWriter();

	private readonly DismService _dism = new DismService();

	private readonly AudioConverter _audio = new AudioConverter();

	private readonly WindowsVhdMounter _vhd = new WindowsVhdMounter();

	/// <summary>
	/// Set only after a valid sector number is parsed; a non-null value makes a language change
	/// re-run the sector read.
	/// </summary>
	private int? _lastSector;

	/// <summary>
	/// Path of the last disk that Attach accepted without throwing; cleared after a successful
	/// Detach.
	/// </summary>
	private string? _attachedVhd;

	public ToolsHubWindow(JobScheduler jobs, string? imagePath, ImageInfo? info)
	{
		InitializeComponent();
		_jobs = jobs;
		_imagePath = imagePath;
		_info = info;
		BurnIsoBox.Text = imagePath ?? "";
		UsbImageBox.Text = imagePath ?? "";
		// Only these four exact spellings match, so a mixed-case extension such as ".Wim" leaves
		// the WIM box empty.
		if ((imagePath != null) && (Path.GetExtension(imagePath) is ".wim" or ".WIM" or ".esd" or ".ESD"))
		{
			DismWimBox.Text = imagePath;
		}

		// The refresh handlers are called directly to fill both drive lists. Drive listing errors
		// become an alert, but RefreshUsb has no catch, so an exception from ListRemovable leaves
		// the constructor.
		RefreshDrives_Click(this, new RoutedEventArgs());
		RefreshUsb_Click(this, new RoutedEventArgs());
		BootInfoBox.Text = FormatBoot(info, imagePath);
		L.Current.LanguageChanged += OnLanguageChanged;
		// L.Current is shared, so the handler is removed on close; otherwise the language event
		// would keep calling into a closed window.
		Closed += (_, _) => { L.Current.LanguageChanged -= OnLanguageChanged; };
	}

	private void OnLanguageChanged(object? sender, EventArgs e)
	{
		BootInfoBox.Text = FormatBoot(_info, _imagePath);
		// Re-reading reopens the image and re-detects the layout, so the sector text is rebuilt in
		// the new language.
		if (_lastSector.HasValue)
		{
			ReadSector_Click(this, new RoutedEventArgs());
		}
	}

	/// <summary>
	/// With no parsed info only a prompt is shown; otherwise ImageSize uses "N0", so 1234567
	/// becomes "1,234,567" under an English culture.
	/// </summary>
	private static string FormatBoot(ImageInfo? info, string? path)
	{
		if (info is null)
		{
			return L.T("Tools.BootNeedImage");
		}

		return L.F("Tools.BootInfo", path, info.VolumeLabel, info.ImageSize.ToString("N0"), L.T("Tools.Bytes"),
			L.YesNo(info.HasIso9660), L.YesNo(info.HasJoliet), L.YesNo(info.HasUdf), L.YesNo(info.HasElTorito), info.FileSystem,
			info.BootDescription, info.Notes);
	}

	private void BrowseBurnIso_Click(object sender, RoutedEventArgs e)
	{
		// BrowseOpen returns null on cancel, so the ?? keeps whatever path was already typed.
		BurnIsoBox.Text = BrowseOpen(DialogFilters.Iso) ?? BurnIsoBox.Text;
	}

	private void BrowseUsbImage_Click(object sender, RoutedEventArgs e)
	{
		UsbImageBox.Text = BrowseOpen(DialogFilters.IsoWimEsd) ?? UsbImageBox.Text;
	}

	private void BrowseDismWim_Click(object sender, RoutedEventArgs e)
	{
		DismWimBox.Text = BrowseOpen(DialogFilters.WimEsd) ?? DismWimBox.Text;
	}

	private void BrowseDismMount_Click(object sender, RoutedEventArgs e)
	{
		OpenFolderDialog openFolderDialog = new OpenFolderDialog();
		openFolderDialog.Title = L.T("Dialog.WimMount");
		if (openFolderDialog.ShowDialog(this).GetValueOrDefault())
		{
			DismMountBox.Text = openFolderDialog.FolderName;
		}
	}

	private void BrowseDismExtra_Click(object sender, RoutedEventArgs e)
	{
		DismExtraBox.Text = BrowseOpen(DialogFilters.DriverPackage) ?? DismExtraBox.Text;
	}

	private void BrowseAudioIn_Click(object sender, RoutedEventArgs e)
	{
		AudioInBox.Text = BrowseOpen(DialogFilters.AudioVideo) ?? AudioInBox.Text;
		// The output is filled only when blank: choosing C:\a\song.wav gives C:\a\song.mp3, while
		// an output the user already set is kept.
		if (!string.IsNullOrWhiteSpace(AudioInBox.Text) && string.IsNullOrWhiteSpace(AudioOutBox.Text))
		{
			AudioOutBox.Text = Path.ChangeExtension(AudioInBox.Text, ".mp3");
		}
	}

	private void BrowseAudioOut_Click(object sender, RoutedEventArgs e)
	{
		SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.Filter = DialogFilters.Audio;
		if (saveFileDialog.ShowDialog(this).GetValueOrDefault())
		{
			AudioOutBox.Text = saveFileDialog.FileName;
		}
	}

	private void RefreshDrives_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			BurnDriveBox.ItemsSource = _burner.ListDrives();
			BurnDriveBox.DisplayMemberPath = "Name";
			if (BurnDriveBox.Items.Count > 0)
			{
				BurnDriveBox.SelectedIndex = 0;
			}
		}
		catch (Exception ex)
		{
			Alert(ex.Message);
		}
	}

	private void RefreshUsb_Click(object sender, RoutedEventArgs e)
	{
		UsbDriveBox.ItemsSource = _usb.ListRemovable();
		UsbDriveBox.DisplayMemberPath = "Letter";
		if (UsbDriveBox.Items.Count > 0)
		{
			UsbDriveBox.SelectedIndex = 0;
		}
	}

	private void Burn_Click(object sender, RoutedEventArgs e)
	{
		// A null selection also fails this pattern, so the click does nothing when no drive is
		// listed.
		if (BurnDriveBox.SelectedItem is not OpticalDriveInfo drive)
		{
			return;
		}

		// The && short-circuits, so a simulated burn starts without asking; a real burn needs an
		// explicit Yes.
		if (BurnSimulateBox.IsChecked != true && Confirm(L.F("Tools.ConfirmBurn", BurnIsoBox.Text, drive.Name)) != MessageBoxResult.Yes)
		{
			return;
		}

		// The delegate captures these locals and the pattern variable drive, not the controls, so
		// edits made after the click do not change the running job.
		string iso = BurnIsoBox.Text;
		bool simulate = BurnSimulateBox.IsChecked == true;
		_jobs.Run(L.T("Job.Burn"), delegate(IJobContext job) { _burner.BurnIso(iso, drive.Id, simulate, job); });
	}

	private void Erase_Click(object sender, RoutedEventArgs e)
	{
		if (BurnDriveBox.SelectedItem is not OpticalDriveInfo drive)
		{
			return;
		}

		if (Confirm(L.F("Tools.ConfirmErase", drive.Name)) != MessageBoxResult.Yes)
		{
			return;
		}

		_jobs.Run(L.T("Job.Erase"), delegate(IJobContext job) { _burner.Erase(drive.Id, job); });
	}

	private void CopyDisc_Click(object sender, RoutedEventArgs e)
	{
		if (BurnDriveBox.SelectedItem is not OpticalDriveInfo drive)
		{
			return;
		}

		SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.Filter = DialogFilters.Iso;
		saveFileDialog.FileName = "disc.iso";
		// Cancelling the save dialog starts no job.
		if (!saveFileDialog.ShowDialog(this).GetValueOrDefault())
		{
			return;
		}

		string dest = saveFileDialog.FileName;
		_jobs.Run(L.T("Job.CopyDisc"), delegate(IJobContext job)
		{
			_burner.CopyDiscToIso(drive.Id, dest, job);
		});
	}

	private void WriteUsb_Click(object sender, RoutedEventArgs e)
	{
		if (UsbDriveBox.SelectedItem is not RemovableDriveInfo drive)
		{
			return;
		}

		if (Confirm(L.F("Tools.ConfirmUsb", drive.Letter)) != MessageBoxResult.Yes)
		{
			return;
		}

		string image = UsbImageBox.Text;
		bool format = UsbFormatBox.IsChecked == true;
		_jobs.Run(L.T("Job.BootableUsb"), delegate(IJobContext job)
		{
			_usb.WriteBootableFromIso(image, drive.Letter, job, format);
		});
	}

	private void WindowsToUsb_Click(object sender, RoutedEventArgs e)
	{
		if (UsbDriveBox.SelectedItem is not RemovableDriveInfo drive)
		{
			return;
		}

		if (Confirm(L.F("Tools.ConfirmWinUsb", drive.Letter)) != MessageBoxResult.Yes)
		{
			return;
		}

		string image = UsbImageBox.Text;
		_jobs.Run(L.T("Job.WindowsToUsb"), delegate(IJobContext job)
		{
			_usb.InstallWindowsToUsb(image, drive.Letter, job);
		});
	}

	private void DismInfo_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			DismOutputBox.Text = _dism.GetWimInfo(DismWimBox.Text);
		}
		catch (Exception ex)
		{
			DismOutputBox.Text = ex.Message;
		}
	}

	private void DismMounted_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			DismOutputBox.Text = _dism.GetMountedWimInfo();
		}
		catch (Exception ex)
		{
			DismOutputBox.Text = ex.Message;
		}
	}

	private int DismIndex()
	{
		// Non-numeric, zero and negative text all fall back to image 1; "3" gives 3, "abc" gives
		// 1.
		if (!int.TryParse(DismIndexBox.Text, out var value) || value <= 0)
		{
			return 1;
		}

		return value;
	}

	private void DismMount_Click(object sender, RoutedEventArgs e)
	{
		string wim = DismWimBox.Text;
		int index = DismIndex();
		string folder = DismMountBox.Text;
		_jobs.Run(L.T("Job.DismMount"), delegate(IJobContext job) { _dism.MountWim(wim, index, folder, job); });
	}

	private void DismUnmount_Click(object sender, RoutedEventArgs e)
	{
		string folder = DismMountBox.Text;
		// commit: true is the only difference from DismDiscard_Click, which passes false.
		_jobs.Run(L.T("Job.DismUnmount"), delegate(IJobContext job) { _dism.UnmountWim(folder, commit: true, job); });
	}

	private void DismDiscard_Click(object sender, RoutedEventArgs e)
	{
		string folder = DismMountBox.Text;
		_jobs.Run(L.T("Job.DismDiscard"), delegate(IJobContext job) { _dism.UnmountWim(folder, commit: false, job); });
	}

	private void DismAddDriver_Click(object sender, RoutedEventArgs e)
	{
		string folder = DismMountBox.Text;
		// The same extra-path box feeds both AddDriver and AddPackage, so it holds whichever file
		// the next action needs.
		string driver = DismExtraBox.Text;
		_jobs.Run(L.T("Job.DismDriver"), delegate(IJobContext job) { _dism.AddDriver(folder, driver, job); });
	}

	private void DismAddPackage_Click(object sender, RoutedEventArgs e)
	{
		string folder = DismMountBox.Text;
		string packageFile = DismExtraBox.Text;
		_jobs.Run(L.T("Job.DismPackage"), delegate(IJobContext job) { _dism.AddPackage(folder, packageFile, job); });
	}

	private void AudioConvert_Click(object sender, RoutedEventArgs e)
	{
		string input = AudioInBox.Text;
		string output = AudioOutBox.Text;
		_jobs.Run(L.T("Job.AudioConvert"), delegate(IJobContext job) { _audio.Convert(input, output, job); });
	}

	private void ReadSector_Click(object sender, RoutedEventArgs e)
	{
		if (string.IsNullOrWhiteSpace(_imagePath) || !File.Exists(_imagePath))
		{
			Alert(L.T("Tools.OpenImageFirst"));
			return;
		}

		// Bad or negative input returns silently and leaves _lastSector unchanged.
		if (!int.TryParse(SectorIndexBox.Text, out var value) || value < 0)
		{
			return;
		}

		// Recorded before the file is opened, so a later language change retries this sector even
		// if this read throws.
		_lastSector = value;
		using FileStream fileStream = File.OpenRead(_imagePath);
		OpticalLayout opticalLayout = OpticalLayoutDetector.Detect(fileStream);
		// Without a detected layout, sectors are 2048 bytes. With a 2352-byte raw layout, sector
		// 16 starts at 16 * 2352 = 37632, shown as 9300 in hex.
		int sectorSize = opticalLayout?.RawSectorSize ?? 2048;
		long offset = (long)value * sectorSize;
		byte[] buffer = new byte[sectorSize];
		// The position is clamped to the last byte, and for an empty file Length - 1 is -1, which
		// Math.Max turns into 0.
		fileStream.Position = Math.Min(offset, Math.Max(0L, fileStream.Length - 1));
		// A sector that starts at or past the end reads nothing, so read stays 0 and the hex view
		// is empty instead of showing stale bytes.
		int read = ((offset >= fileStream.Length) ? 0 : fileStream.Read(buffer, 0, buffer.Length));
		string layoutText = ((opticalLayout == null)
			? L.T("Tools.SectorLayoutDefault")
			: L.F("Tools.SectorLayout", opticalLayout.RawSectorSize, opticalLayout.UserOffset));
		SectorInfoBox.Text = L.F("Tools.SectorInfo", offset.ToString("X"), read, layoutText, fileStream.Length.ToString("N0"));
		// Only the first read bytes are dumped, so a short final sector shows just the bytes that
		// exist.
		SectorHexBox.Text = ToHex(buffer, read);
	}

	private void AttachVhd_Click(object sender, RoutedEventArgs e)
	{
		// Cancelling the dialog falls back to the open image; only when neither exists does
		// nothing happen.
		string? path = BrowseOpen(DialogFilters.Vhd) ?? _imagePath;
		if (path is null)
		{
			return;
		}

		try
		{
			_vhd.Attach(path);
			// Saved only after Attach returns, so a failed attach keeps the earlier target for
			// Detach.
			_attachedVhd = path;
			Alert(L.T("Tools.VhdAttached"));
		}
		catch (Exception ex)
		{
			Alert(ex.Message);
		}
	}

	private void DetachVhd_Click(object sender, RoutedEventArgs e)
	{
		// Detach targets the disk that Attach attached last, else the open image.
		string? path = _attachedVhd ?? _imagePath;
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}

		try
		{
			_vhd.Detach(path);
			// If Detach throws, the path stays recorded and the next click tries the same disk.
			_attachedVhd = null;
			Alert(L.T("Tools.VhdDetached"));
		}
		catch (Exception ex)
		{
			Alert(ex.Message);
		}
	}

	private void Alert(string message)
	{
		MessageBox.Show(this, message, L.T("App.Title"));
	}

	private MessageBoxResult Confirm(string message)
	{
		return MessageBox.Show(this, message, L.T("App.Title"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
	}

	/// <summary>
	/// ShowDialog is called without an owner, and a null result counts as cancel, so null means no
	/// file was chosen.
	/// </summary>
	private static string? BrowseOpen(string filter)
	{
		OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Filter = filter;
		if (!openFileDialog.ShowDialog().GetValueOrDefault())
		{
			return null;
		}

		return openFileDialog.FileName;
	}

	/// <summary>
	/// Each row covers 16 bytes: an 8-digit hex offset, two spaces, 16 hex pairs, then an ASCII
	/// column. For length 20 there are two rows; the second shows 4 bytes and 12 three-space
	/// blanks, so its ASCII column lines up with the first. Length 0 returns an empty string.
	/// </summary>
	private static string ToHex(byte[] buffer, int length)
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < length; i += 16)
		{
			stringBuilder.Append($"{i:X8}  ");
			for (int j = 0; j < 16; j++)
			{
				stringBuilder.Append((i + j < length) ? $"{buffer[i + j]:X2} " : "   ");
			}

			stringBuilder.Append(' ');
			for (int k = 0; k < 16 && i + k < length; k++)
			{
				byte b = buffer[i + k];
				// Only bytes 32 through 126 print as themselves; all others show as '.', which is
				// 46.
				stringBuilder.Append((char)((b >= 32 && b < 127) ? b : 46));
			}

			stringBuilder.AppendLine();
		}

		return stringBuilder.ToString();
	}
}
