/*
 * Holds what the overlay window shows: the latest weight text, the unit label, a stability status
 * with its brush, the serial hint and the window position. The weight is stored as received and
 * converted only when formatted, so switching unit re-renders the last reading; WeightUnit.Jin
 * doubles it.
 */
using System.Windows.Input;
using System.Windows.Media;
using LordaVan.Win.Infrastructure;
using LordaVan.Win.Models;

namespace LordaVan.Win.ViewModels;

public sealed partial class OverlayViewModel : ObservableObject
{
    /// <summary>
    /// Static brushes are created once and shared by every update rather than built for each
    /// measurement.
    /// </summary>
    private static readonly Brush StableBrush = CreateBrush("#FF2ECC71");
    private static readonly Brush UnstableBrush = CreateBrush("#FFFF9800");
    private static readonly Brush OverloadBrush = CreateBrush("#FFE53935");

    private double left;
    private double top;
    private double currentWeight;
    private string weightText = "0.000";
    private string unitText = "公斤";
    private string statusText = "不稳定";
    private Brush statusBrush = UnstableBrush;
    private string serialHint = "等待启动";
    private WeightUnit weightUnit = WeightUnit.Kilogram;

    public OverlayViewModel(double left, double top)
    {
        this.left = left;
        this.top = top;
    }

    public ICommand? ZeroCommand { get; set; }

    public ICommand? TareCommand { get; set; }

    public string WeightText
    {
        get => weightText;
        set => SetProperty(ref weightText, value);
    }

    public string UnitText
    {
        get => unitText;
        set => SetProperty(ref unitText, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    public Brush StatusBrush
    {
        get => statusBrush;
        set => SetProperty(ref statusBrush, value);
    }

    /// <summary>
    /// Left and Top mirror the overlay window's position; the window copies them in when shown and
    /// writes them back after a drag.
    /// </summary>
    public double Left
    {
        get => left;
        set => SetProperty(ref left, value);
    }

    public double Top
    {
        get => top;
        set => SetProperty(ref top, value);
    }

    public string SerialHint
    {
        get => serialHint;
        set => SetProperty(ref serialHint, value);
    }

    public void UpdateWeightUnit(WeightUnit unit)
    {
        weightUnit = unit;
        UnitText = unit == WeightUnit.Jin ? "斤" : "公斤";
        // Reformats the stored weight in the new unit; for example, 1.250 becomes 2.500 after
        // switching to Jin.
        WeightText = ConvertWeight(currentWeight).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void UpdateMeasurement(double weight, bool stable, bool overload)
    {
        currentWeight = weight;
        WeightText = ConvertWeight(weight).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        // Overload takes precedence over stability: an overloaded frame shows the overload status
        // and brush even when it is also stable.
        if (overload)
        {
            StatusText = "超载";
            StatusBrush = OverloadBrush;
            return;
        }

        StatusText = stable ? "稳定" : "不稳定";
        StatusBrush = stable ? StableBrush : UnstableBrush;
    }

    private double ConvertWeight(double weight) => weightUnit == WeightUnit.Jin ? weight * 2.0 : weight;
}
