/*
 * Filter chip for one table zone: the id and name are copied from the zone at construction, Count
 * feeds the Name (Count) label, and selection swaps the background and text brushes; a zone named
 * Patio with Count 4 reads Patio (4).
 */
using System.Windows.Media;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>桌子区域筛选 chip，对齐 Android Category_ListView。</summary>
public sealed class ZoneChipViewModel : ViewModelBase
{
    private bool _isSelected;
    private int _count;

    public ZoneChipViewModel(TableZone zone)
    {
        Zone = zone;
        Id = zone.Id;
        Name = zone.Name;
    }

    public TableZone Zone { get; }
    public int Id { get; }
    public string Name { get; }

    public string Label => $"{Name} ({Count})";

    public int Count
    {
        get => _count;
        set
        {
            if (SetProperty(ref _count, value))
                RaisePropertyChanged(nameof(Label));
        }
    }

    /// <summary>
    /// IsFirst and IsLast are plain settable flags without change notification, so later changes do
    /// not reach an existing binding.
    /// </summary>
    public bool IsFirst { get; set; }

    public bool IsLast { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(Background));
                RaisePropertyChanged(nameof(Foreground));
            }
        }
    }

    /// <summary>
    /// A new BrushConverter parses the colour string on every read, with white as the fallback when
    /// parsing yields no Brush.
    /// </summary>
    public Brush Background => IsSelected ? new BrushConverter().ConvertFromString("#2B6CB0") as Brush ?? Brushes.White : Brushes.White;

    public Brush Foreground => IsSelected ? Brushes.White : new BrushConverter().ConvertFromString("#1E293B") as Brush ?? Brushes.Black;
}
