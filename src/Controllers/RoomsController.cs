/*
 * Exposes a room provider over HTTP under the "rooms" prefix: each action passes its route values,
 * query values or body to the injected IProvider and turns a null or false answer into a status
 * code. A missing room or event becomes 404, a missing event list 500, and a failed create, update
 * or cancel 400; otherwise the provider's object is returned with 200. The provider arrives
 * through the constructor, so the configured dependency resolver must be able to supply an
 * IProvider.
 */
namespace room_custom_provider.Controllers
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Web.Http;
    using lib;
    using Models.Event;
    using Models.Rooms;

    #endregion

    [RoutePrefix("rooms")]
    public class RoomsController : ApiController
    {
        /// <summary>
        /// Set only in the constructor; every action calls through it.
        /// </summary>
        private readonly IProvider provider;

        public RoomsController(IProvider provider)
        {
            this.provider = provider;
        }

        [HttpGet, Route("")]
        public List<Room> GetRooms()
        {
            return provider.GetRooms();
        }

        [HttpGet, Route("{roomid}")]
        public IHttpActionResult GetRoom(string roomid)
        {
            Room room = provider.GetRoom(roomid);
            // The cast gives both branches of the conditional a common type, since NotFound() and
            // Ok(room) return different result classes.
            return room == null ? (IHttpActionResult)NotFound() : Ok(room);
        }

        /// <summary>
        /// start and end are not in the route template, so they are bound from the query string, as
        /// in ?start=2030-02-02T00:00:00Z&amp;end=2030-02-03T00:00:00Z.
        /// </summary>
        [HttpGet, Route("{roomid}/events")]
        public IHttpActionResult GetEvents(string roomid, DateTime start, DateTime end)
        {
            List<Event> events = provider.GetEvents(roomid, start, end);
            // A null list, which the tests get for an unknown room, is reported as 500 rather than
            // 404.
            return events == null ? (IHttpActionResult)InternalServerError() : Ok(events);
        }

        [HttpGet, Route("{roomid}/events/{eventid}")]
        public IHttpActionResult GetEvent(string roomid, string eventid)
        {
            Event meeting = provider.GetEvent(roomid, eventid);
            return meeting == null ? (IHttpActionResult)NotFound() : Ok(meeting);
        }

        [HttpPost, Route("{roomid}/events")]
        public IHttpActionResult CreateEvent(string roomid, EventCreate meeting)
        {
            Event created = provider.CreateEvent(roomid, meeting);
            // A null result becomes 400; the tests expect this for an empty title.
            return created == null ? (IHttpActionResult)BadRequest() : Ok(created);
        }

        [HttpPut, Route("{roomid}/events/{eventid}")]
        public IHttpActionResult UpdateEvent(string roomid, string eventid, EventUpdate meeting)
        {
            Event updated = provider.UpdateEvent(roomid, eventid, meeting);
            return updated == null ? (IHttpActionResult)BadRequest() : Ok(updated);
        }

        [HttpDelete, Route("{roomid}/events/{eventid}")]
        public IHttpActionResult CancelEvent(string roomid, string eventid)
        {
            // A false answer becomes 400, which the tests expect when cancelling an event a second
            // time.
            return provider.CancelEvent(roomid, eventid) ? (IHttpActionResult)Ok() : BadRequest();
        }
    }
}
