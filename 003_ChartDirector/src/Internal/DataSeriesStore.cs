using System;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
    /// <summary>
    /// This class holds the named values and data arrays used to fill in fields when formatting labels.
    /// </summary>
    internal class DataSeriesStore
    {
        //
        // Named values. Each has an optional array of per item values and a default value.
        //
        private Dictionary<string, ValueEntry> namedValues = new Dictionary<string, ValueEntry>();

        //
        // Data arrays, one for each data set.
        //
        private List<Array> arrays;

        /// <summary>
        /// Adds the array of values for a data set.
        /// </summary>
        /// <param name="array">The array containing the values.</param>
        internal void AddArray(Array array)
        {
            if (null == arrays)
                arrays = new List<Array>();
            if (null == array || 0 == array.Length)
                arrays.Add(null);
            else
                arrays.Add(array.Clone() as Array);
        }

        /// <summary>
        /// Gets a value from the data arrays.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="dsIndex">The index of the data set.</param>
        /// <param name="diIndex">The index of the data item.</param>
        /// <returns>The array element, null if there is no such element, or the undefined marker.</returns>
        private object GetArrayValue(string fieldName, int dsIndex, int diIndex)
        {
            if (null == arrays)
                return UNDEFINED_FIELD_VALUE;

            int index = -1;
            int xindex = 0;
            if ((index = ChartHelpers.ParseSuffixNumber(fieldName, "dsField")) >= 0)
                xindex = dsIndex;
            else if ((index = ChartHelpers.ParseSuffixNumber(fieldName, "diField")) >= 0)
                xindex = diIndex;
            else if ((index = ChartHelpers.ParseSuffixNumber(fieldName, "field")) >= 0)
                xindex = diIndex;
            else if ((index = ChartHelpers.ParseSuffixNumber(fieldName, "dsdiField")) >= 0)
            {
                index += dsIndex;
                xindex = diIndex;
            }
            else
                return UNDEFINED_FIELD_VALUE;

            if (index < 0 || index >= arrays.Count)
                return UNDEFINED_FIELD_VALUE;

            Array array = arrays[index];

            return (null == array || xindex < 0 || xindex >= array.Length) ? null : array.GetValue(xindex);
        }

        /// <summary>
        /// Sets the values for a named attribute.
        /// </summary>
        /// <param name="attrName">The name of the attribute.</param>
        /// <param name="array">The per item values for the attribute.</param>
        /// <param name="scalar">The value used when there is no per item value.</param>
        internal void SetNamedData<T>(string attrName, T[] array, T scalar)
        {
            ValueEntry entry = new ValueEntry();
            entry.Items = array;
            entry.DefaultValue = scalar;
            namedValues[attrName] = entry;
        }

        private object GetNamedValue(string fieldName, int diIndex)
        {
            ValueEntry entry = ChartMath.GetValueOrDefault<string, ValueEntry>(namedValues, fieldName, null);
            if (null == entry)
                return UNDEFINED_FIELD_VALUE;
            return (null == entry.Items || diIndex < 0 || diIndex >= entry.Items.Length) ? entry.DefaultValue : entry.Items.GetValue(diIndex);
        }

        /// <summary>
        /// Writes the value of a field into the text template.
        /// </summary>
        /// <param name="data">The text template to output to.</param>
        /// <param name="defaultTimeFormat">The formatter used for the value.</param>
        /// <param name="dsIndex">The index of the data set.</param>
        /// <param name="diIndex">The index of the data item.</param>
        /// <param name="fieldName">The name of the field.</param>
        /// <returns>True if the field is defined, false otherwise.</returns>
        internal bool WriteFormattedField(TextTemplate data, ValueFormatter defaultTimeFormat, int dsIndex, int diIndex, string fieldName)
        {
            object member = null;

            //
            // Get field value from the named values first
            //
            member = GetNamedValue(fieldName, diIndex);
            if (member == UNDEFINED_FIELD_VALUE)
            {
                //
                // Get field value from the data arrays.
                //
                member = GetArrayValue(fieldName, dsIndex, diIndex);
            }

            //
            // If we don't find it in either place, the field is not defined.
            //
            if (member == UNDEFINED_FIELD_VALUE)
            {
                return false;
            }

            if (null == member || member is string)
            {
                //
                // A null value is output as an empty field.
                //
                data.ReplaceCurrent(member as string);
            }
            else if (member is double)
            {
                double value = (double)member;
                string formatStr = data.CurrentValue();
                if (ChartMath.IsNullOrEmpty(formatStr) && ChartHelpers.IsInDateRange(value)) {
                    formatStr = (0 == (value % 86400)) ? "mmm dd, yyyy" : "mmm dd, yyyy hh:nn:ss";
                }
                data.ReplaceCurrent(defaultTimeFormat.Format(formatStr, value));
            }

            return true;
        }

        private readonly static object UNDEFINED_FIELD_VALUE = new object();

        #region ValueEntry Helper Class

        private class ValueEntry
        {
            internal Array Items;
            internal object DefaultValue;
        }

        #endregion
    }
}
