/// <summary>
/// Groups flash and html5 render settings; the constructor creates both objects, so neither
/// property starts out null.
/// </summary>
public class DocumentRenderProperties
{
    public DocumentFlashRenderProperties flash { get; set; }
    
    public DocumentHtml5RenderProperties html5 { get; set; }

    public DocumentRenderProperties()
    {
        flash = new DocumentFlashRenderProperties();
        html5 = new DocumentHtml5RenderProperties();
    }
}
