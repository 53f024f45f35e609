/*
 * Drives the converter's single window: a chosen expansion folder is scanned into `expansion` and
 * then planned into `rows`, and the selected eligible plans are exported to a chosen parent
 * folder. Scanning, planning and exporting each go through `Run`, which allows one operation at a
 * time, owns the shared cancellation source and restores the controls afterwards. `UpdateControls`
 * and `UpdateTotals` derive button states and summary text from the current options and rows. Any
 * option change re-plans every program with the new options and keeps earlier selections.
 */
using Microsoft.Win32;
using Mpc.Core;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Mpc.Windows;

public partial class MainWindow : Window
{
    readonly ObservableCollection<ProgramRow> rows = [];
    Expansion? expansion;
    CancellationTokenSource? operation;
    /// <summary>
    /// `ready` blocks handlers that fire during `InitializeComponent`. `busy` marks a running
    /// operation. `closeAfterCancel` defers a close request. `resourcesValid` gates the Open
    /// button.
    /// </summary>
    bool ready, busy, closeAfterCancel, resourcesValid;

    public MainWindow()
    {
        InitializeComponent();
        ProgramList.ItemsSource = rows;
        ready = true;
        Loaded += (_, _) =>
        {
            // If verification or icon decoding fails, `resourcesValid` stays false, so
            // `UpdateControls` keeps Open disabled and the error message remains in the status
            // bar.
            try { Mpc.Core.Resources.VerifyAll(); AppLogo.Source=Icon=Image(Mpc.Core.Resources.IconPng()); resourcesValid=true; }
            catch (Exception error) { StatusText.Text = error.Message; }
            UpdateControls();
        };
    }

    static BitmapImage Image(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        // `OnLoad` makes `EndInit` read the whole stream, so disposing the `MemoryStream`
        // afterwards is allowed; `Freeze` makes the bitmap immutable.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    /// <summary>
    /// A `SelectedIndex` of -1, meaning no selection, is clamped to 0 and picks "classic". The
    /// remaining arguments are booleans read from combo indices and check boxes.
    /// </summary>
    Options CurrentOptions() => new(new[]{"classic","500","1000","5000"}[Math.Max(0, ModelBox.SelectedIndex)], FormatBox.SelectedIndex == 0,
        ModBox.SelectedIndex == 1, CapacityBox.SelectedIndex == 1, MonoBox.IsChecked == true, OctaveBox.IsChecked == true);

    void UpdateControls()
    {
        if (!ready) return; var o = CurrentOptions();
        ModelBox.IsEnabled = !busy; FormatBox.IsEnabled = !busy && !o.Wav;
        ModBox.IsEnabled = !busy && o.IsHfe; CapacityBox.IsEnabled = !busy && o.IsHfe && o.Modded;
        ModPanel.Visibility = CapacityPanel.Visibility = o.Wav ? Visibility.Hidden : Visibility.Visible;
        OctaveBox.Visibility = o.Wav ? Visibility.Collapsed : Visibility.Visible;
        OctaveBox.IsEnabled=MonoBox.IsEnabled=!busy; OpenButton.IsEnabled=!busy&&resourcesValid; ProgramList.IsEnabled=!busy; SelectAllBox.IsEnabled=!busy;
        RamLabel.Text=$"{o.RamMB} MiB RAM"; CancelButton.Visibility=busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateTotals();
    }

    void UpdateTotals()
    {
        var count=rows.Count(r=>r.Selected&&r.Eligible);
        // Each selected eligible HFE plan contributes its group count; for example, plans with 2
        // and 3 groups show "· 5 HFE images".
        var hfe=rows.Where(r=>r.Selected&&r.Eligible).Sum(r=>r.Plan.Options.IsHfe ? r.Plan.Groups.Count : 0);
        Totals.Text=$"{count} / {rows.Count} programs selected" + (hfe>0 ? $" · {hfe} HFE images" : "");
        ExportButton.IsEnabled=!busy && count>0;
    }

    async Task Run(Func<CancellationToken,Task> action)
    {
        // The busy check makes overlapping calls return at once, and each run gets a fresh token
        // source. The `finally` block then calls `Close` again if a close was requested during the
        // run, which succeeds because `busy` is false by then.
        if (busy) return; busy=true; operation=new CancellationTokenSource(); Progress.Value=0; UpdateControls();
        try { await action(operation.Token); }
        catch (OperationCanceledException) { StatusText.Text="Cancelled. No incomplete export was kept."; }
        catch (Exception error) { StatusText.Text=error.Message; MessageBox.Show(this,error.Message,"MPC Expansion Converter",MessageBoxButton.OK,MessageBoxImage.Error); }
        finally { operation.Dispose(); operation=null; busy=false; Progress.IsIndeterminate=false; UpdateControls(); if (closeAfterCancel) Close(); }
    }

    async void OpenClick(object sender, RoutedEventArgs e)
    {
        var dialog=new OpenFolderDialog{Title="Choose the main unpacked expansion folder",Multiselect=false};
        if (dialog.ShowDialog(this)!=true) return;
        await Run(async ct=>
        {
            Progress.IsIndeterminate=true;
            var progress=new Progress<string>(s=>StatusText.Text=s);
            // The scan runs on the thread pool, and the `Progress<string>` created here posts its
            // status updates back to the UI thread.
            var loaded=await Task.Run(()=>new ExpansionReader(ct).Scan(dialog.FolderName,progress),ct);
            // The old rows are cleared only after a scan succeeds, so a failed or cancelled scan
            // leaves the previous expansion on screen.
            rows.Clear(); DetailsOverlay.Visibility=Visibility.Collapsed; expansion=loaded;
            ExpansionTitle.Text=loaded.Title; SourcePath.Text=loaded.Root; Artwork.Source=null;
            if (loaded.Artwork!=null) try { Artwork.Source=Image(File.ReadAllBytes(loaded.Artwork)); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException) { StatusText.Text="Artwork unavailable: "+error.Message; }
            await Replan(ct);
            StatusText.Text=$"Loaded {loaded.Programs.Count} programs.";
        });
    }

    async Task Replan(CancellationToken ct)
    {
        // The options and expansion are captured here, so the background planning never reads WPF
        // controls.
        if (expansion is null) return; var o=CurrentOptions(); var source=expansion;
        var previous=rows.ToDictionary(r=>r.Plan.Program.Path,r=>r.Selected,StringComparer.OrdinalIgnoreCase);
        rows.Clear(); DetailsOverlay.Visibility=Visibility.Collapsed;
        var planned=await Task.Run(()=>source.Programs.Select(p=>Planner.Plan(p,o,ct)).ToArray(),ct);
        rows.Clear(); foreach (var p in planned) {
            // Because `|` binds tighter than `&&`, a plan without an error is selected if its path
            // is new or it was previously selected. For example, a known path with `old` false
            // stays unselected.
            var row=new ProgramRow(p,p.Error==null && !previous.TryGetValue(p.Program.Path,out var old) | old);
            // Toggling a row's selection refreshes the totals.
            row.PropertyChanged += (_,_)=>UpdateTotals(); rows.Add(row);
        }
        DetailsOverlay.Visibility=Visibility.Collapsed; UpdateTotals();
    }

    async void OptionChanged(object? sender, RoutedEventArgs e)
    {
        // `UpdateControls` runs even when nothing is loaded, so control enabling follows the new
        // options right away.
        if (!ready || busy) return; UpdateControls(); if (expansion is null) return;
        await Run(async ct=>{ Progress.IsIndeterminate=true; StatusText.Text="Planning…"; await Replan(ct); StatusText.Text="Ready. See Details for omissions and sound differences."; });
    }

    async void ExportClick(object sender, RoutedEventArgs e)
    {
        if (expansion is null) return;
        // The selection is fixed before the dialog opens, so the export uses exactly these plans.
        var selected=rows.Where(r=>r.Selected&&r.Eligible).Select(r=>r.Plan).ToArray(); var source=expansion;
        var dialog=new OpenFolderDialog{Title="Choose an output parent folder outside the expansion",Multiselect=false}; if (dialog.ShowDialog(this)!=true) return;
        await Run(async ct=>
        {
            // UI updates are posted, so the export workers never stall while waiting for WPF to render.
            var progress=new Progress<(double value,string status)>(p=>{Progress.Value=p.value;StatusText.Text=p.status;});
            var path=await Task.Run(()=>Exporter.Export(selected,source,dialog.FolderName,ct,progress),ct);
            StatusText.Text="Created: "+path;
            MessageBox.Show(this,"Export completed:\n"+path,"MPC Expansion Converter",MessageBoxButton.OK,MessageBoxImage.Information);
        });
    }

    void DetailsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement{DataContext:ProgramRow row}) return; var p=row.Plan; var o=p.Options;
        // An error-free plan gives an empty line where the error would be.
        string[] lines=[p.Program.Name,p.Program.Code+".PGM",o.ModelName,$"{p.Bytes:N0} bytes · {o.RamMB} MiB RAM",p.Error??"",
            ..p.Program.Sounds.Select(s=>$"{Binary.Label(s.Pad,16)} → {o.OutputLabel(s.Pad)} · {s.Name} → {s.Output}.{o.Extension} · {o.SampleSize(s):N0} bytes · TUNE {o.Tune(s)}"),
            "","Omitted samples:",..p.Program.Missing.Select(m=>$"{Binary.Label(m.Pad,16)} · {m.Name}: {m.Reason}"),"","Sound differences:",..p.Warnings];
        DetailsText.Text=string.Join("\n",lines); DetailsOverlay.Visibility=Visibility.Visible;
    }

    void CloseDetailsClick(object sender, RoutedEventArgs e) => DetailsOverlay.Visibility=Visibility.Collapsed;
    /// <summary>
    /// Only eligible rows can become selected, and unchecking the box clears every row.
    /// </summary>
    void SelectAllClick(object sender, RoutedEventArgs e) { foreach (var r in rows) r.Selected=r.Eligible && SelectAllBox.IsChecked==true; }
    /// <summary>
    /// This only signals the token; `Run` reports the resulting cancellation.
    /// </summary>
    void CancelClick(object sender, RoutedEventArgs e) { operation?.Cancel(); StatusText.Text="Cancelling…"; }
    void HelpClick(object sender, RoutedEventArgs e) { try { Process.Start(new ProcessStartInfo("https://help.example/mpc-mods.html"){UseShellExecute=true}); } catch (Exception x) { StatusText.Text=x.Message; } }
    /// <summary>
    /// A close during an operation is refused, and the operation is cancelled; `Run`'s `finally`
    /// then closes the window.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) { if (busy) { e.Cancel=true; closeAfterCancel=true; operation?.Cancel(); StatusText.Text="Cancelling before closing…"; } }
}
