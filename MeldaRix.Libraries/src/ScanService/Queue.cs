/*
 * Queue record from the endpoint; GetQueue checks its operation against the configured type.
 */
using System.Collections.Generic;

namespace MeldaRix.Libraries.ScanService;

public class Queue
{
    public string? id { get; set; }
    public string? name { get; set; }
    public string? operation { get; set; }
}
