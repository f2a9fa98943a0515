/*
 * Builds the filter strings handed to file dialogs, each made of alternating localized description
 * and wildcard pattern parts joined by "|". Every property is computed on each read, so it uses
 * whatever text the localizer returns at that moment. LocExtension gives XAML markup the same
 * localized lookup by key.
 */
using System;
using System.Windows.Data;
using RendaZo.Localization;

namespace RendaZo.App;

internal static class DialogFilters
{
    /// <summary>
    /// Patterns within one entry are separated by ";", and a trailing All Files entry lets any
    /// extension be picked.
    /// </summary>
    public static string DiscImages => L.T("Filter.DiscImages") + "|*.iso;*.cue;*.bin;*.img;*.nrg;*.mdf;*.ccd;*.dmg;*.wim;*.esd;*.vhd;*.vhdx;*.vmdk;*.vdi;*.zip;*.7z;*.rar;*.dsim|" + L.T("Filter.AllFiles") + "|*.*";
    public static string ConvertImages => L.T("Filter.DiscImages") + "|*.cue;*.bin;*.iso;*.img;*.nrg;*.mdf;*.mds;*.ccd;*.dmg;*.wim;*.zip;*.7z;*.dsim|" + L.T("Filter.AllFiles") + "|*.*";
    public static string MountImages => L.T("Filter.Images") + "|*.iso;*.cue;*.bin;*.nrg;*.mdf;*.ccd;*.vhd;*.vhdx;*.dsim|" + L.T("Filter.AllFiles") + "|*.*";
    public static string Iso => L.T("Filter.Iso") + "|*.iso";
    public static string IsoOrDsim => L.T("Filter.Iso") + "|*.iso|" + L.T("Filter.Dsim") + "|*.dsim";
    /// <summary>
    /// The two final entries share the "*.cue" pattern and differ only in their label, so only the
    /// chosen entry's position in the list tells them apart.
    /// </summary>
    public static string IsoOrDsimOrCue => $"{L.T("Filter.Iso")}|*.iso|{L.T("Filter.Dsim")}|*.dsim|{L.T("Filter.BinCue2048")}|*.cue|{L.T("Filter.BinCue2352")}|*.cue";
    public static string ConvertOutputs => IsoOrDsimOrCue;
    public static string IsoWimEsd => L.T("Filter.IsoWimEsd") + "|*.iso;*.wim;*.esd";
    public static string WimEsd => L.T("Filter.WimEsd") + "|*.wim;*.esd";
    /// <summary>
    /// The "*.*" inside the pattern list means this single entry matches every file anyway.
    /// </summary>
    public static string DriverPackage => L.T("Filter.DriverPackage") + "|*.inf;*.cab;*.msu;*.*";
    public static string AudioVideo => L.T("Filter.AudioVideo") + "|*.mp3;*.wav;*.flac;*.m4a;*.mp4;*.mkv;*.*";
    public static string Audio => L.T("Filter.Audio") + "|*.mp3;*.wav;*.flac;*.m4a|" + L.T("Filter.AllFiles") + "|*.*";
    public static string BootImage => L.T("Filter.BootImage") + "|*.bin;*.img;*.*";
    public static string Vhd => L.T("Filter.Vhd") + "|*.vhd;*.vhdx";
    public static string AllFiles => L.T("Filter.AllFiles") + "|*.*";
}

[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : System.Windows.Markup.MarkupExtension
{
    public LocExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // An indexer path such as "[Title]" on L.Current, one-way, so the target follows that
        // indexer if the source raises change notifications.
        var binding = new Binding("[" + Key + "]")
        {
            Source = L.Current,
            Mode = BindingMode.OneWay
        };
        return binding.ProvideValue(serviceProvider);
    }
}
