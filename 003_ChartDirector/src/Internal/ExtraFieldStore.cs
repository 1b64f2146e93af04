using System;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
    /// <summary>
    /// The extra fields of a tree map node: arrays of texts or numbers with one entry per child of
    /// the node. In a label template {field0} is the first array added, {field1} the second, and
    /// so on; a child takes the entry at its position in the node's data.
    /// </summary>
    internal class ExtraFieldStore
    {
        private List<Array> fields = new List<Array>();

        internal void a(string[] texts)
        {
            fields.Add((texts == null) ? null : (Array)texts.Clone());
        }

        internal void a(double[] numbers)
        {
            fields.Add((numbers == null) ? null : (Array)numbers.Clone());
        }

        /// <summary>
        /// The entry of a field for a child: a string, a double, or null when there is none.
        /// </summary>
        internal object GetValue(int field, int index)
        {
            if ((field < 0) || (field >= fields.Count))
                return null;
            Array values = fields[field];
            return ArrayUtil.a(ArrayUtil.a(values), index) ? values.GetValue(index) : null;
        }
    }
}
