/*
 * Holds one category chip, with a fixed label of name and item count and colours that follow the
 * selection. Setting IsSelected raises Background and Foreground so the view re-reads both
 * brushes.
 */
using System.Windows.Media;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels
{
    public sealed class CategoryChipViewModel : ViewModelBase
    {
        private bool _isSelected;

        public CategoryChipViewModel(Category category, int itemCount)
        {
            Category = category;
            Id = category.ResolvedId;
            Name = category.Name;
            ItemCount = itemCount;
            // For example, a category named Drinks with 12 items is labelled "Drinks (12)".
            Label = $"{category.Name} ({itemCount})";
        }

        public Category Category { get; }

        public int Id { get; }

        public string Name { get; }

        public int ItemCount { get; }

        public string Label { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (!SetProperty(ref _isSelected, value))
                    return;

                RaisePropertyChanged(nameof(Background));
                RaisePropertyChanged(nameof(Foreground));
            }
        }

        /// <summary>
        /// A new brush is parsed from the hex string on each read rather than being cached.
        /// </summary>
        public Brush Background => IsSelected ? BrushesFrom("#2B6CB0") : BrushesFrom("#FFFFFF");

        public Brush Foreground => IsSelected ? Brushes.White : BrushesFrom("#1E293B");

        private static SolidColorBrush BrushesFrom(string hex)
            => (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
    }
}
