using System.Collections.Generic;
using System.Linq;

public class LocalContentsReference
{
    public string primaryPath { get; set; }

    public List<LocalContentsItemReference> items { get; set; }

    public LocalContentsReference() 
    {
        items = new List<LocalContentsItemReference>();
    }
    
    /// <summary>
    /// Returns the LocalContentsItemReference for the object pointed to by primaryPath
    /// </summary>
    /// <returns></returns>
    public LocalContentsItemReference GetPrimary()
    {
        // Single throws if no item, or more than one item, has a path equal to primaryPath. It
        // also throws when items is empty.
        return items.Single( x => x.path == primaryPath );
    }
}
