/*
 * Wraps a Planned item as a bindable row, computing its name, size, group count and status text
 * from Plan on every read. Only Selected is stored, and only its setter raises PropertyChanged.
 */
using System.ComponentModel;
using System.Linq;
using Mpc.Core;

namespace Mpc.Windows;

public sealed class ProgramRow : INotifyPropertyChanged
{
    private bool selected;

    public ProgramRow(Planned plan, bool selected)
    {
        this.selected = selected;
        Plan = plan;
    }

    public Planned Plan { get; }
    public bool Eligible => Plan.Error == null;
    public string Name => Plan.Program.Name;
    /// <summary>
    /// Bytes are divided by one million, so 2,500,000 bytes shows "2.50 MB".
    /// </summary>
    public string Size => $"{Plan.Bytes / 1_000_000.0:F2} MB";
    public string Parts => Plan.Options.IsHfe ? Plan.Groups.Count.ToString() : "—";

    public string Status
    {
        get
        {
            var error = Plan.Error;
            if (error != null)
                return error;
            if (Plan.Program.Missing.Count == 0)
                return "Ready";

            // Missing entries are counted per category in first-seen order, so two RAM entries and
            // one pad-limit entry give "2 RAM · 1 beyond 48".
            return string.Join(" · ", Plan.Program.Missing
                .GroupBy(m => m.Category)
                .Select(g =>
                {
                    var label = g.Key switch
                    {
                        "too_long_for_hfe" => "too long",
                        "omitted_for_ram" => "RAM",
                        "omitted_for_pad_limit" => "beyond 48",
                        "omitted_for_three_hfe_limit" => "3-HFE limit",
                        _ => "unavailable",
                    };

                    return $"{g.Count()} {label}";
                }));
        }
    }

    public bool Selected
    {
        get => selected;
        set
        {
            // The event fires even when the value is unchanged.
            selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
