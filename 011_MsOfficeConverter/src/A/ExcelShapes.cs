/*
 * Wraps an Excel Shapes collection, reporting its count and yielding each shape wrapped in a new
 * ExcelShape. A null collection behaves as empty, both for Count and for enumeration. Dispose
 * releases the collection's COM wrapper once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;

namespace A
{
    internal class ExcelShapes : Disposable, MsOfficeConverter.Interfaces.IExcelShapes
    {
        private Shapes shapes;

        internal ExcelShapes(Shapes shapes)
        {
            this.shapes = shapes;
        }

        public int Count
        {
            get
            {
                DisposedThrow();
                if (this.shapes == null)
                {
                    return 0;
                }
                return this.shapes.Count;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Because this is an iterator, the disposal check runs on the first MoveNext rather than
        /// when GetEnumerator is called. Each yielded ExcelShape owns its shape, and its Dispose
        /// releases it.
        /// </summary>
        public IEnumerator<IExcelShape> GetEnumerator()
        {
            DisposedThrow();
            if (this.shapes != null)
            {
                foreach (Shape shape in this.shapes)
                {
                    yield return new ExcelShape(shape);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && this.shapes != null)
                {
                    int refCount = Marshal.FinalReleaseComObject(this.shapes);
                    this.shapes = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
