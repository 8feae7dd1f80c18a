/// <summary>
/// Holds four settable strings for one item: file id, path, extension and local path.
/// </summary>
public class LocalContentsItemReference
{
    public string fileId { get; set; }

    public string path { get; set; }

    public string fileExtension { get; set; }
    
    public string localPath { get; set; }
}
