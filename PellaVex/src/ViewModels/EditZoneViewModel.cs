/*
 * Backs a zone-editing dialog by working on copies: each given zone becomes a new editable row,
 * and each table with a positive id is cloned, so the caller reads ResultZones and Tables after a
 * save. Each row holds one pick per table, built with Assign as its callback, which sets that
 * table's ZoneId and unticks the same table in the other rows. Every change to the zone list ends
 * in RebuildPicks, which recreates all picks and refreshes visibility and command state.
 */
using System.Collections.ObjectModel;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

public sealed class EditZoneViewModel : ViewModelBase
{
    public EditZoneViewModel(IReadOnlyList<TableZone> zones, IReadOnlyList<PosTable> tables)
    {
        // Each zone is copied into a new TableZone, so row edits change only the copy.
        foreach (TableZone z in zones)
            AddZoneRow(new TableZone { Id = z.Id, Name = z.Name });

        Tables = tables
            .Where(t => t.Id > 0)
            .Select(t => t.Clone())
            .ToList();

        AddZoneCommand = new RelayCommand(AddZone);
        ClearZonesCommand = new RelayCommand(ClearZones, () => Zones.Count > 0);
        DeleteZoneCommand = new RelayCommand<ZoneEditRow>(DeleteZone);
        FillRemainingCommand = new RelayCommand<ZoneEditRow>(FillRemaining);
        SaveCommand = new RelayCommand(Save, CanSave);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));

        RebuildPicks();
    }

    public event Action<bool>? RequestClose;
    public ObservableCollection<ZoneEditRow> Zones { get; } = new();
    public List<PosTable> Tables { get; }
    public RelayCommand AddZoneCommand { get; }
    public RelayCommand ClearZonesCommand { get; }
    public RelayCommand<ZoneEditRow> DeleteZoneCommand { get; }
    public RelayCommand<ZoneEditRow> FillRemainingCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CloseCommand { get; }
    public bool Saved { get; private set; }

    public IReadOnlyList<TableZone> ResultZones =>
        Zones.Select(z => z.Zone).ToList();

    private void RebuildPicks()
    {
        for (int i = 0; i < Zones.Count; i++)
        {
            var row = Zones[i];
            // The first row gets no fill-remaining option, since FillRemaining ignores index 0.
            row.SetShowFillRemaining(i > 0);
            row.Picks.Clear();
            foreach (var table in Tables)
                row.Picks.Add(new ZoneTablePick(table, row.Id, Assign));
        }
        RefreshPickVisibility();
        SaveCommand?.RaiseCanExecuteChanged();
        ClearZonesCommand?.RaiseCanExecuteChanged();
    }

    private void FillRemaining(ZoneEditRow? row)
    {
        if (row is null) return;
        int index = Zones.IndexOf(row);
        // An index of -1 (row not in the list) or 0 (first row) does nothing.
        if (index <= 0) return;

        // Example: with row ids 1, 2, 3 and Fill on row 3, every table whose ZoneId is neither 1
        // nor 2 (unassigned or in zone 3) gets ZoneId 3.
        var usedZoneIds = Zones.Take(index).Select(z => z.Id).ToHashSet();
        foreach (var table in Tables)
        {
            if (!usedZoneIds.Contains(table.ZoneId))
                table.ZoneId = row.Id;
        }

        // Picks in every row are re-synced from the tables' ZoneId after the bulk change.
        foreach (var z in Zones)
            foreach (var pick in z.Picks)
                pick.SetAssignedSilent(pick.Table.ZoneId == z.Id);

        RefreshPickVisibility();
    }

    private void RefreshPickVisibility()
    {
        // A pick is hidden when its table belongs to a row above this one. Example: a table in
        // zone 1 (first row) is hidden in the second and third rows.
        var usedZoneIds = new HashSet<int>();
        foreach (var z in Zones)
        {
            foreach (var pick in z.Picks)
                pick.SetShown(!usedZoneIds.Contains(pick.Table.ZoneId));
            usedZoneIds.Add(z.Id);
        }
    }

    private void Assign(int tableId, int zoneId, bool assigned)
    {
        var table = Tables.First(t => t.Id == tableId);
        // Unticking leaves the table unassigned with ZoneId 0.
        table.ZoneId = assigned ? zoneId : 0;

        if (assigned)
        {
            foreach (var other in Zones.Where(z => z.Id != zoneId))
                foreach (var pick in other.Picks.Where(p => p.Table.Id == tableId))
                    pick.SetAssignedSilent(false);
        }

        RefreshPickVisibility();
        SaveCommand?.RaiseCanExecuteChanged();
    }

    private void AddZone()
    {
        // A new id is the current maximum plus one, or 1 when empty. Example: after deleting 2
        // from {1, 2, 3}, the next id is 4.
        int id = Zones.Count == 0 ? 1 : Zones.Max(z => z.Id) + 1;
        AddZoneRow(new TableZone { Id = id, Name = "" });
        RebuildPicks();
    }

    private void AddZoneRow(TableZone zone)
    {
        var row = new ZoneEditRow(zone);
        // The null-conditional is needed because the constructor adds rows before SaveCommand
        // exists.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ZoneEditRow.Name))
                SaveCommand?.RaiseCanExecuteChanged();
        };
        Zones.Add(row);
    }

    private void ClearZones()
    {
        if (Zones.Count == 0) return;
        if (!ConfirmDialog.Ask("Delete all zones? Assigned tables will be cleared.", "EDIT ZONE"))
            return;
        foreach (var t in Tables)
            t.ZoneId = 0;
        Zones.Clear();
        RebuildPicks();
    }

    private void DeleteZone(ZoneEditRow? row)
    {
        if (row is null) return;
        if (!ConfirmDialog.Ask("Delete this zone?", "EDIT ZONE"))
            return;
        foreach (var t in Tables.Where(t => t.ZoneId == row.Id))
            t.ZoneId = 0;
        Zones.Remove(row);
        RebuildPicks();
    }

    /// <summary>
    /// An empty zone list can be saved; otherwise every zone needs a non-blank name.
    /// </summary>
    private bool CanSave() => Zones.Count == 0 || Zones.All(z => !string.IsNullOrWhiteSpace(z.Name));

    private void Save()
    {
        // Saved is set before RequestClose so the closing handler can read it.
        Saved = true;
        RequestClose?.Invoke(true);
    }
}
