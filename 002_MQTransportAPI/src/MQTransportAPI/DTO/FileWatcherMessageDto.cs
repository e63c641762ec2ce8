/*
 * JSON body of a file-system change event, republished as JSON; OldFullPath and OldName are
 * optional and may be null.
 */
namespace MQTransportAPI.DTO;

public class FileWatcherMessageDto
{
    public string Subject { get; set; } = null!;

    public DateTime GeneratedDateTime { get; set; }

    public int EventType { get; set; }

    public string FullPath { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Message { get; set; } = null!;

    public string? OldFullPath { get; set; }

    public string? OldName { get; set; }
}
