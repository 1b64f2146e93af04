namespace ChartDirector
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    //The database table object represents a database table created by a database query.
    public class DBTable
    {
        private List<object>[] columns;

        //Build the DBTable object from a database query.
        //
        //<param name="reader">A IDataReader object created by executing a database query.</param>
        //
        public DBTable(IDataReader reader)
        {
            //
            // Create the columns
            //
            columns = new List<object>[reader.FieldCount];
            for (int i = 0; i < columns.Length; ++i)
                columns[i] = new List<object>();

            //
            // Read data from result set into the columns
            //
            while (reader.Read())
                for (int i = 0; i < columns.Length; ++i)
                    columns[i].Add(reader.GetValue(i));
        }

        // <summary>
        //    Build the DBTable object from a database query.
        // </summary>
        // <param name="view">The DataView result of a database query</param>
        // <returns></returns>
        public DBTable(DataView view)
        {
            //
            // Create the columns
            //
            columns = new List<object>[view.Table.Columns.Count];
            for (int i = 0; i < columns.Length; ++i)
                columns[i] = new List<object>();

            //
            // Read data from result set into the columns
            //
            foreach(DataRowView row in view)
                for (int i = 0; i < columns.Length; ++i)
                    columns[i].Add(row[i]);
        }


        // <summary>
        //    Build the DBTable object from a database query.
        // </summary>
        // <param name="dtable">The DataTable result of a database query</param>
        public DBTable(DataTable dtable)
        {
            //
            // Create the columns
            //
            columns = new List<object>[dtable.Columns.Count];
            for (int i = 0; i < columns.Length; ++i)
                columns[i] = new List<object>();

            //
            // Read data from result set into the columns
            //
            foreach (DataRow row in dtable.Rows)
                for (int i = 0; i < columns.Length; ++i)
                    columns[i].Add(row[i]);
        }

        // <summary>
        //    Get the result of the database as a column of doubles
        // </summary>
        // <param name="col">The column to retrieve</param>
        // <returns>An array of doubles representing the column</returns>
        public double[] getCol(int col)
        {
            object[] column = columns[col].ToArray();
            double[] ret = new double[column.Length];;
            for (int i = 0; i < column.Length; ++i)
            {
                if (column[i].GetType().Equals(typeof(DateTime)))
                    ret[i] = Chart.CTime(Convert.ToDateTime(column[i]));
                else if (Convert.IsDBNull(column[i]))
                    ret[i] = Chart.NoValue;
                else
                    ret[i] = Convert.ToDouble(column[i]);
            }
            return ret;
        }

        // <summary>
        //    Get the result of the database as a column of DateTimes
        // </summary>
        // <param name="col">The column to retrieve</param>
        // <returns>An array of DateTime representing the column</returns>
        public DateTime[] getColAsDateTime(int col)
        {
            object[] column = columns[col].ToArray();
            DateTime[] ret = new DateTime[column.Length];
            for (int i = 0; i < column.Length; ++i)
            {
                if (Convert.IsDBNull(column[i]))
                    ret[i] = DateTime.MinValue;
                else
                    ret[i] = Convert.ToDateTime(column[i]);
            }
            return ret;
        }

        // <summary>
        //    Get the result of the database as a column of strings
        // </summary>
        // <param name="col">The column to retrieve</param>
        // <returns>An array of strings representing the column</returns>
        public string[] getColAsString(int col)
        {
            object[] column = columns[col].ToArray();
            string[] ret = new string[column.Length];
            for (int i = 0; i < column.Length; ++i)
                ret[i] = column[i].ToString();
            return ret;
        }

        /// <summary>
        /// Get the result of the database query as a column of objects.
        /// This method should generally be used only if the other getColAsXXX
        /// methmods cannot be used.
        /// </summary>
        /// <param name="col">The column to retrieve</param>
        /// <returns>An array of objects representing the column</returns>
        public object[] getColAsObj(int col)
        {
            return  columns[col].ToArray();
        }
    }
}
