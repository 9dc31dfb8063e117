/*
 * Provides an editable row wrapper for the category manager and an id/name pair for channel
 * pickers. ManageCategoryRow copies a Category into settable properties. A missing Attr becomes
 * empty and the channel is passed through NormalizeChannel. Edits stay on the row until
 * ManageCategoryViewModel writes them back.
 */
using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

public sealed class ManageCategoryRow : ViewModelBase
{
    public ManageCategoryRow(Category category)
    {
        Category = category;
        Name = category.Name;
        PriorityText = category.Priority.ToString();
        Attr = category.Attr ?? "";
        VisibleOnline = category.VisibleOnlineMenu;
        VisiblePos = category.VisiblePosMenu;
        Channel = ManageCategoryViewModel.NormalizeChannel(category.Channel);
    }

    public Category Category { get; }
    public string Name { get; set; }
    public string PriorityText { get; set; }
    public string Attr { get; set; }
    public int VisibleOnline { get; set; }
    public int VisiblePos { get; set; }
    public string Channel { get; set; }
}

public sealed class ChannelChoice
{
    public ChannelChoice(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
}
