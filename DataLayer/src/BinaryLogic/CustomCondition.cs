namespace DataLayer.BinaryLogic
{
    /// <summary>
    /// The entry field a condition tests, in the order the filter editor lists them.
    /// </summary>
    public enum FilterColums
    {
        EventId,
        Level,
        LogType,
        Source
    }

    public enum Operand
    {
        Is
    }

    /// <summary>
    /// One filter condition: the column must equal the value (Is is the only operand). The value may be a
    /// number, a string or an EventLogEntryType.
    /// </summary>
    public class CustomCondition
    {
        public CustomCondition(FilterColums column, Operand operand, object value)
        {
            LeftOperational = column;
            RightOperational = value;
        }

        public FilterColums LeftOperational { get; private set; }

        public object RightOperational { get; private set; }
    }
}
