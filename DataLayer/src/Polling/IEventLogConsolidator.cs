/*
 * Contract for gathering event logs from several servers: servers are added and removed by id, a
 * connection can be tested with a message returned, and entries from all servers are queried by
 * date range, while poller errors surface as an event.
 */
using System;
using System.Collections.Generic;
using DataLayer.Data;


namespace DataLayer.Polling
{
    public delegate void EventLogPollerErrorEventHandler(object sender, EventLogPollerErrorEventArgs e);

    public interface IEventLogConsolidator
    {
        String AddServer(ServerInformation serverInfo);
        void RemoveServer(string serverId);

        bool IsReady();

        bool TryConnectToEventLogServer(ServerInformation serverInfo, out string message);
        List<ILogEntryDescriptor> GetConsolidatedEvents(DateTime startDate, DateTime endDate);

        event EventLogPollerErrorEventHandler EventLogPollerError;

        Dictionary<string, PollerStatus> GetInternalPollerStates(string serverId);

        void Shutdown();
    }
}
