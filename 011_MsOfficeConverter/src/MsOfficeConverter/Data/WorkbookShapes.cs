/*
 * Describes shapes found in workbook sheets: WorkbookShape is a data contract for one shape's
 * sheet, identity, kind, position and size, plus an optional output file path and error text. It
 * can also render itself as a JSON-style key/value fragment through ToString(format).
 * WorkbookShapes simply holds a list of these shapes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ComponentModel.Design.Serialization;

namespace MsOfficeConverter.Data
{
    /// <summary>
    /// The eight Order-numbered members are always written, even when 0 or null; outputFile, error
    /// and errorDetails carry no Order and are omitted when null, and the serializer places members
    /// without Order ahead of the ordered ones.
    /// </summary>
    [DataContract]
    public class WorkbookShape
    {
        private String _sheetName = null;

        private int _id = 0;

        private String _name = null;

        private String _type = null;

        private double _x = 0.0;

        private double _y = 0.0;
        
        private double _width = 0.0;

        private double _height = 0.0;

        private String _outputFile = null;

        private String _error = null;

        private String _errorDetails = null;

        public WorkbookShape()
        {
        }

        [DataMember(Name = "sheetName", Order = 0)]
        public String SheetName
        {
            get { return _sheetName; }
            set { _sheetName = value; }
        }

        [DataMember(Name = "id", Order = 1)]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember(Name = "name", Order = 2)]
        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember(Name = "type", Order = 3)]
        public String Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember(Name = "x", Order = 4)]
        public double X
        {
            get { return _x; }
            set { _x = value; }
        }

        [DataMember(Name = "y", Order = 5)]
        public double Y
        {
            get { return _y; }
            set { _y = value; }
        }

        [DataMember(Name = "width", Order = 6)]
        public double Width
        {
            get { return _width; }
            set { _width = value; }
        }

        [DataMember(Name = "height", Order = 7)]
        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "outputFile")]
        public String OutputFile
        {
            get { return _outputFile; }
            set { _outputFile = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "error")]
        public String Error
        {
            get { return _error; }
            set { _error = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "errorDetails")]
        public String ErrorDetails
        {
            get { return _errorDetails; }
            set { _errorDetails = value; }
        }

        /// <summary>
        /// Returns comma-separated key/value pairs without enclosing braces; the format name is
        /// matched case-insensitively.
        /// </summary>
        public string ToString(string format)
        {
            // A null or empty format falls back to object.ToString, which this class does not
            // override, so it yields the type name.
            if (String.IsNullOrEmpty(format))
                return ToString();

            switch (format.ToUpperInvariant())
            {
                case "OUTPUTFILE":
                    // Example: sheet "Sheet1", id 3, name "Chart 1" gives "sheetName": "Sheet1",
                    // "id": 3, "name": "Chart 1".
                    return String.Format(System.Globalization.CultureInfo.InvariantCulture, "\"sheetName\": \"{0}\", \"id\": {1}, \"name\": \"{2}\"",
                                                            SheetName, Id, Name);
                case "OUTPUTFILE_FULL":
                // Any format other than OUTPUTFILE also lands here; the invariant culture keeps
                // '.' as the decimal separator, so X = 12.5 prints as 12.5 rather than 12,5.
                default:
                    return String.Format(System.Globalization.CultureInfo.InvariantCulture, "\"sheetName\": \"{0}\", \"id\": {1}, \"name\": \"{2}\", \"type\": \"{3}\", \"x\": {4}, \"y\": {5}, \"width\": {6}, \"height\": {7}",
                                                            SheetName, Id, Name, Type, X, Y, Width, Height);
            }
        }
    }

public class WorkbookShapes
{
    /// <summary>
    /// Stays null until assigned, because the constructor creates no list.
    /// </summary>
    private List<WorkbookShape> _shapes;

    public WorkbookShapes()
	{
	}

    public List<WorkbookShape> Shapes
    {
        get { return _shapes; }
        set { _shapes = value; }
    }
}

}
