/*
 * Wraps one Excel drawing shape behind the IExcelShape interface. It exposes the shape's id and
 * name, a normalized type name, its position and size rounded to a fixed precision, and a
 * copy-to-clipboard action. Every member first calls DisposedThrow, so a read after disposal fails
 * instead of touching a released COM object. Dispose releases the shape's COM wrapper once.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;

namespace A
{
    internal class ExcelShape : Disposable, MsOfficeConverter.Interfaces.IExcelShape
    {
        /// <summary>
        /// Number of decimal places kept for position and size, so a Left of 12.34567 points is
        /// reported as 12.346.
        /// </summary>
        private const int Precision = 3;
        private Shape shape;

        internal ExcelShape(Shape shape)
        {
            this.shape = shape;
        }

        public int Id
        {
            get
            {
                DisposedThrow();
                return this.shape.ID;
            }
        }

        public string Name
        {
            get
            {
                DisposedThrow();
                return this.shape.Name;
            }
        }

        public string Type
        {
            get
            {
                DisposedThrow();
                // The enum value's name is checked against a fixed prefix. On a match, the first
                // three characters are dropped and the fourth is lowercased. Any other type gets
                // one fixed fallback name.
                string typeName = this.shape.Type.ToString();
                if (typeName.StartsWith(MD.B(12218), StringComparison.OrdinalIgnoreCase))
                {
                    typeName = typeName[3].ToString().ToLower() + typeName.Substring(4);
                }
                else
                {
                    typeName = MD.B(12225);
                }
                return typeName;
            }
        }

        public double X
        {
            get
            {
                DisposedThrow();
                return Math.Round((double)this.shape.Left, Precision);
            }
        }

        public double Y
        {
            get
            {
                DisposedThrow();
                return Math.Round((double)this.shape.Top, Precision);
            }
        }

        public double Width
        {
            get
            {
                DisposedThrow();
                return Math.Round((double)this.shape.Width, Precision);
            }
        }

        public double Height
        {
            get
            {
                DisposedThrow();
                return Math.Round((double)this.shape.Height, Precision);
            }
        }

        public void CopyToClipboard()
        {
            DisposedThrow();
            this.shape.Copy();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (this.shape != null)
                    {
                        // FinalReleaseComObject drops every runtime reference to the shape.
                        // Nulling the field keeps a second Dispose from releasing it again.
                        Marshal.FinalReleaseComObject(this.shape);
                        this.shape = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
