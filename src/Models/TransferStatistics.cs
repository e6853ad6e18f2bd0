namespace SqlCopy.Models;

/// <summary>
/// Per-kind counts of a run.
/// </summary>
public class TransferStatistics
{
    public int TablesProcessed { get; set; }
    public int ViewsProcessed { get; set; }
    public int StoredProceduresProcessed { get; set; }
    public int FunctionsProcessed { get; set; }
    public int TriggersProcessed { get; set; }
    public long RowsCopied { get; set; }
    public int ScriptFilesGenerated { get; set; }
}
