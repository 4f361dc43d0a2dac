namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// What a list control asks its host to do.
    /// </summary>
    public enum ControlRequest
    {
        AddServer,
        DeleteServer,
        EditServer,
        AlertOn,
        AlertOff,
        SilenceOn,
        SilenceOff,
        AddFilter,
        EditFilter,
        DeleteFilter
    }

    /// <summary>
    /// Which list an EditableListBox shows; Server is the default.
    /// </summary>
    public enum EtitableListboxType
    {
        Server,
        Alert,
        Filter
    }

    /// <summary>
    /// A click in the event list. The list raises the short names, the window reads the long ones:
    /// both name the same value.
    /// </summary>
    public enum DataClickedTypes
    {
        AlertOn,
        Alert = AlertOn,
        AlertOff,
        UnAlert = AlertOff,
        SilenceOn,
        Silent = SilenceOn,
        SilenceOff,
        UnSilent = SilenceOff,
        Dissmiss
    }

    /// <summary>
    /// Values fixed by the converter parameters of TaskProgressControl.xaml.
    /// </summary>
    public enum TaskProcessStatus
    {
        None = 0,
        Running = 1,
        Warning = 2,
        Ok = 3
    }

    [System.Flags]
    public enum ExportColumnsTypes
    {
        None = 0x0,
        Level = 0x1,
        Server = 0x2,
        DateTime = 0x4,
        LogType = 0x8,
        Source = 0x10,
        Description = 0x20
    }

    /// <summary>
    /// Values of ColumnHeaderInfo.Sort.
    /// </summary>
    public static class SortType
    {
        public const int None = 0;
        public const int Asc = 1;
        public const int Desc = 2;
    }

    public delegate void AddDeleteConditionEventHandler(CustomFilterCondition sender, AddDeleteConditionEventArgs args);
}
