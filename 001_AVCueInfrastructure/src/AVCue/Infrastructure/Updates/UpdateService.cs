using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AVCue.Core;

namespace AVCue.Infrastructure.Updates;

public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Failed,
}
