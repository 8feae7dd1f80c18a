using System;
using System.Collections.Generic;
using MsOfficeConverter.Converter.PowerPoint;

namespace MsOfficeConverter.Interfaces
{
    /// <summary>
    /// Allows iteration and closing of PowerPoint slides
    /// </summary>
    public interface IPowerPointSlides : IEnumerable<IPowerPointSlide>, IDisposable
    {
        /// <summary>
        /// The number of slides in the document
        /// </summary>
        int Count { get; }
    }
}
