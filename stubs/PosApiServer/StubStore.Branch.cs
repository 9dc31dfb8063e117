using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    private JsonObject? _billing;

    /// <summary>
    /// The branch's billing state as the warning banner reads it: overdue_warning,
    /// total_outstanding_count and invoice_url. Seeded unpaid; only a test's own call changes it.
    /// </summary>
    public JsonObject Billing => _billing ??= Seed["billing"]?.AsObject() ?? new JsonObject
    {
        ["overdue_warning"] = true,
        ["total_outstanding_count"] = 1,
        ["invoice_url"] = "",
    };

    /// <summary>Sets the billing state, as paying or falling behind on invoices would.</summary>
    public void SetBilling(bool overdue, int outstandingCount, string invoiceUrl)
    {
        lock (Gate)
        {
            Billing["overdue_warning"] = overdue;
            Billing["total_outstanding_count"] = outstandingCount;
            Billing["invoice_url"] = invoiceUrl;
        }
    }

    /// <summary>Keeps the branch's SST, so the next sign-in hands the branch out with it.</summary>
    public void SaveSst(int sst, string sstId)
    {
        lock (Gate)
        {
            Branch["sst"] = sst;
            Branch["sstId"] = sstId;
        }
    }
}
