/*
 * Data shape for one page's text: page number, text, width and height, rectangles as lists of
 * numbers, and an error flag, code and description.
 */
using System.Collections.Generic;

namespace ServiceHost.HttpHandlers.MiveNia
{
    class PageTextData
    {
        public int number { get; set; }
        public string text { get; set; }
        public double width { get; set; }
        public double height { get; set; }
        public List<List<double>> rectangles { get; set; }
        public bool hasError { get; set; }
        public int errorCode { get; set; }
        public string errorDescription { get; set; }
    }

}
