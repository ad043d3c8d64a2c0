// Stand-in for the host's COM type library EPIBUILDER: only the members that the plug-in calls.
// The host itself is not on these machines; this lets the plug-in build and run against it.
using System;
using System.Collections.Generic;

namespace EPIBUILDER
{
    /// <summary>
    /// What the host calls on a barcode plug-in.
    /// </summary>
    public interface IEPILayoutBarcodePI
    {
        string BarcodeName { get; }
        void Draw(Int32 hDC, Int32 XTopLeft, Int32 YTopLeft, Int32 XBottomRight, Int32 YBottomRight,
            Boolean fFill, Int32 lFillColor, Int32 lRotation, Int32 lJustificationLR, Int32 lJustificationTB,
            String bstrSampleText, String bstrFieldName, IGAFieldSet pTextData, ref IGAFieldSet ppfsProperties);
        void PropertiesUI(Int32 hwndParent, Int32 lWidthTWIPS, Int32 lHeightTWIPS, Int32 lRotation, ref IGAFieldSet ppfsProperties);
        String ResizeToolTipText { get; }
    }

    public interface IGAField
    {
        string Name { get; }
    }

    /// <summary>
    /// Named values in order: a record's fields, or a layout object's property set.
    /// </summary>
    public interface IGAFieldSet
    {
        int Count { get; }
        IGAField Item(int index);
        object get_Value(string name);
        void set_Value(string name, ref object value);
        void Add(string name, ref object value);
    }

    public interface IGAImage
    {
        void GetImageData(ref int hData, ref int cbData, ref int type, int flags);
    }

    public interface GAImage : IGAImage
    {
    }

    public interface EPIExpression
    {
    }

    public class EPIExpressionClass : EPIExpression
    {
    }

    public enum TextJustificationLR { LEFT, CENTER, RIGHT }

    public enum TextJustificationTB { TOP, CENTER, BOTTOM }

    public class GAField : IGAField
    {
        public string Name { get; set; }
        public object Value;
    }

    /// <summary>
    /// The host's field set: a name that is not there reads as null.
    /// </summary>
    public class GAFieldSet : IGAFieldSet
    {
        readonly List<GAField> fields = new List<GAField>();

        public int Count
        {
            get { return fields.Count; }
        }
        public IGAField Item(int index)
        {
            return fields[index];
        }
        public object get_Value(string name)
        {
            GAField field = fields.Find(f => f.Name == name);
            return field == null ? null : field.Value;
        }
        public void set_Value(string name, ref object value)
        {
            fields.Find(f => f.Name == name).Value = value;
        }
        public void Add(string name, ref object value)
        {
            fields.Add(new GAField { Name = name, Value = value });
        }
    }
}
