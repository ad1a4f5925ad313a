using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Data type of an attribute, an expression or a parameter. The names in the second half are
    /// other spellings of the same types used by the gates and the older parts.
    /// </summary>
    public enum DataType
    {
        Unknown, String, FixedChar, Memo, Byte, Word, Int, Integer, LargeInt, Autoinc,
        Float, Currency, Boolean, Binary, Date, Time, DateTime,
        Text = String, Int32 = Int, Int64 = Integer, WideString = String, SString = String,
        Bool = Boolean, Blob = Binary, Image = Binary, Long = Integer, Money = Currency, Decimal = Currency,
        Number = Float, SmallInt = Word, None = Unknown,
        Smallint = Word, Numeric = Currency,
        ftUnknown = Unknown, ftString = String, ftWideString = String, ftMemo = Memo, ftWideMemo = Memo,
        ftClob = Memo, ftBlob = Binary, ftByte = Byte, ftWord = Word, ftExtInt = Int, ftInteger = Int,
        ftLargeInt = Integer, ftLargeint = Integer, ftFloat = Float, ftDouble = Float, ftCurrency = Currency,
        ftBoolean = Boolean, ftDate = Date, ftTime = Time, ftDateTime = DateTime, ftDatetime = DateTime
    }

    /// <summary>
    /// A list of data types (e.g. the types an operator or an aggregate function accepts).
    /// </summary>
    public class DataTypeList : List<DataType>
    {
        public DataTypeList() { }

        public DataTypeList(IEnumerable<DataType> types) : base(types) { }

        /// <summary>Numeric types: SUM and AVG take them.</summary>
        public static readonly DataTypeList RangeDataTypes = new DataTypeList(new DataType[] {
            DataType.Byte, DataType.Word, DataType.Int, DataType.Integer, DataType.LargeInt,
            DataType.Autoinc, DataType.Float, DataType.Currency });

        /// <summary>Date and time types: MIN and MAX also take them.</summary>
        public static readonly DataTypeList TimeDataTypes = new DataTypeList(new DataType[] {
            DataType.Date, DataType.Time, DataType.DateTime });
    }

    /// <summary>
    /// Kind of an entity attribute: a plain column (Data), a calculated expression (Virtual) or a folder.
    /// </summary>
    public enum EntAttrKind
    {
        Data, Virtual, Folder,
        Default = Data, Column = Data
    }

    /// <summary>
    /// Which property of an attribute Entity.FindAttribute compares.
    /// </summary>
    public enum EntityAttrProp
    {
        None, ID, Caption, DbName
    }

    /// <summary>
    /// Kind of an operand or an expression: one value, a list of values or a sub-query.
    /// </summary>
    public enum DataKind
    {
        Scalar, List, SubQuery,
        ConstList = List, dkList = List, dkScalar = Scalar
    }
}
