using System.Collections.Generic;

namespace EventLogConsolidator.Interfaces
{
    public interface IAutoCompleteDataProvider
    {
        IEnumerable<string> GetItems(string textPattern);

        void AddItem(string item);
    }
}
