// Stand-in for ArcGIS Pro's ArcGIS.Core.Data: an in-memory table of fields and rows, read
// through a cursor as the add-in reads a layer's table.
using System;
using System.Collections.Generic;

namespace ArcGIS.Core.Data
{
    public enum FieldType
    {
        SmallInteger,
        Integer,
        Single,
        Double,
        String,
        Date,
        OID,
        Geometry,
        DateOnly
    }

    public class Field
    {
        public Field(string name, FieldType fieldType)
        {
            Name = name;
            FieldType = fieldType;
        }

        public string Name { get; }
        public FieldType FieldType { get; }
    }

    public class QueryFilter
    {
    }

    public class Table : IDisposable
    {
        private readonly IReadOnlyList<Field> _fields;
        private readonly IEnumerable<object[]> _rows;

        public Table(IReadOnlyList<Field> fields, IEnumerable<object[]> rows)
        {
            _fields = fields;
            _rows = rows;
        }

        /// <summary>
        /// The filter is not applied: the cursor goes over all rows.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor)
        {
            // useRecyclingCursor is ignored: every MoveNext gives a new Row, where ArcGIS Pro with
            // true reuses one Row object, overwritten at each step.
            return new RowCursor(_fields, _rows.GetEnumerator());
        }

        /// <summary>
        /// Does nothing, where ArcGIS Pro releases the table's underlying resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class RowCursor : IDisposable
    {
        private readonly IReadOnlyList<Field> _fields;
        private readonly IEnumerator<object[]> _rows;

        internal RowCursor(IReadOnlyList<Field> fields, IEnumerator<object[]> rows)
        {
            _fields = fields;
            _rows = rows;
        }

        public Row Current { get; private set; }

        public bool MoveNext()
        {
            Current = _rows.MoveNext() ? new Row(_fields, _rows.Current) : null;
            return Current != null;
        }

        public void Dispose()
        {
            _rows.Dispose();
        }
    }

    public class Row : IDisposable
    {
        private readonly IReadOnlyList<Field> _fields;
        private readonly object[] _values;

        internal Row(IReadOnlyList<Field> fields, object[] values)
        {
            _fields = fields;
            _values = values;
        }

        public object this[int index] => _values[index];

        public IReadOnlyList<Field> GetFields()
        {
            return _fields;
        }

        public void Dispose()
        {
        }
    }
}
