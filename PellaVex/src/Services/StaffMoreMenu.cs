/*
 * Supplies the staff More menu's gate, its three labels and the resign prompt; opening depends
 * solely on the admin-unlock flag.
 */
using System.Collections.Generic;

namespace PellaVex.Services;

public static class StaffMoreMenu
{
    public static bool CanOpen(bool adminUnlocked) => adminUnlocked;

    public static IReadOnlyList<string> Labels() => ["Edit", "Register Face", "Resign"];

    public static string ResignConfirmText() => "Do you want to deactivate this staff?";
}
