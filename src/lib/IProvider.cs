/*
 * Defines what the controllers receive by injection: a ping, room and person lookups, and
 * room-scoped listing of events within a time window. It also covers reading, creating, updating
 * and cancelling events, plus executeTest, whose string TestController serves as HTML.
 */
using System;
using System.Collections.Generic;
using room_custom_provider.Models.Event;
using room_custom_provider.Models.People;
using room_custom_provider.Models.Rooms;

namespace room_custom_provider.lib
{
    /// <summary>
    /// Calendar service behind the HTTP routes
    /// </summary>
    public interface IProvider
    {
        Models.Ping.Response Ping();
        List<Room> GetRooms();
        Room GetRoom(string room);
        People GetPeople(string people);
        List<Event> GetEvents(string roomid, DateTime start, DateTime end);
        Event GetEvent(string roomid, string itemid);
        Event CreateEvent(string roomid, EventCreate meeting);
        Event UpdateEvent(string roomid, string eventid, EventUpdate meeting);
        bool CancelEvent(string roomid, string eventid);
        string executeTest(string testroomemail);
    }
}
