using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using room_custom_provider.lib;
using room_custom_provider.Providers;
using room_custom_provider.UnitySupport;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace room_custom_provider.Tests
{
    /// <summary>
    /// The meeting jobs through the routes and CiscoProxyProvider, resolved by the project's UnityDependencyResolver, against the REST calendar stand-in
    /// </summary>
    public class CiscoProxyTests
    {
        /// <summary>
        /// Every test books in this room; BooksMeetingInTheRoomsCalendar also expects it back as
        /// the organizer.
        /// </summary>
        const string Room = "gamma.room@example.com";
        /// <summary>
        /// This lambda replaces UnityConfig.RegisterComponents, so the container knows only the
        /// IProvider mapping below.
        /// </summary>
        readonly HttpClient client = Service.Client(config =>
        {
            var container = new UnityContainer();
            container.RegisterType<IProvider, CiscoProxyProvider>(new HierarchicalLifetimeManager());
            config.DependencyResolver = new UnityDependencyResolver(container);
        });

        [Fact]
        public async Task BooksMeetingInTheRoomsCalendar()
        {
            var meeting = await Service.Book(client, Room, "Standup", "2030-02-01T10:00:00Z", "2030-02-01T10:30:00Z");
            Assert.Equal("Standup", (string)meeting["title"]);
            Assert.Equal("2030-02-01T10:00:00Z", (string)meeting["start"]);
            Assert.Equal(Room, (string)meeting["organizer"]["id"]);
        }

        [Fact]
        public async Task ListsMeetingsInTheWindow()
        {
            var inside = await Service.Book(client, Room, "Inside", "2030-02-02T10:00:00Z", "2030-02-02T11:00:00Z");
            var outside = await Service.Book(client, Room, "Outside", "2030-02-03T10:00:00Z", "2030-02-03T11:00:00Z");
            // The window runs from 2 Feb 00:00 to 3 Feb 00:00, so Inside (2 Feb, 10:00 to 11:00)
            // falls in it and Outside (3 Feb, 10:00) starts after its end.
            var listed = await Service.Read(await client.GetAsync("rooms/" + Room + "/events?start=2030-02-02T00:00:00Z&end=2030-02-03T00:00:00Z"));
            Assert.Contains((string)inside["id"], listed.Select(e => (string)e["id"]));
            Assert.DoesNotContain((string)outside["id"], listed.Select(e => (string)e["id"]));
            // For an unknown room the provider returns no list, which the controller reports as
            // 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("rooms/nobody@example.com/events?start=2030-02-02T00:00:00Z&end=2030-02-03T00:00:00Z")).StatusCode);
        }

        [Fact]
        public async Task ReadsMeeting()
        {
            var booked = await Service.Book(client, Room, "Review", "2030-02-04T10:00:00Z", "2030-02-04T10:30:00Z");
            var meeting = await Service.Read(await client.GetAsync("rooms/" + Room + "/events/" + booked["id"]));
            Assert.Equal("Review", (string)meeting["title"]);
            // An id the calendar does not know gives 404 through the null check in GetRoom's
            // sibling GetEvent.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("rooms/" + Room + "/events/unknown")).StatusCode);
        }

        [Fact]
        public async Task ChecksIn()
        {
            var booked = await Service.Book(client, Room, "Planning", "2030-02-05T10:00:00Z", "2030-02-05T10:30:00Z");
            string url = "rooms/" + Room + "/events/" + booked["id"];
            Assert.False((bool)booked["isCheckedIn"]);
            // Only isCheckedIn is sent; Read asserts the update succeeded, and the fresh GET then
            // shows the new value.
            await Service.Read(await client.PutAsync(url, Service.Json(new { isCheckedIn = true })));
            Assert.True((bool)(await Service.Read(await client.GetAsync(url)))["isCheckedIn"]);
        }

        [Fact]
        public async Task CancelsMeeting()
        {
            var booked = await Service.Book(client, Room, "Retro", "2030-02-06T10:00:00Z", "2030-02-06T10:30:00Z");
            string url = "rooms/" + Room + "/events/" + booked["id"];
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url)).StatusCode);
            // After the first delete the event reads as 404 and a second delete is answered with
            // 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync(url)).StatusCode);
        }
    }
}
