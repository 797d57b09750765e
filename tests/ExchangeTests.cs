using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace room_custom_provider.Tests
{
    /// <summary>
    /// The jobs through the routes and ExchangeProvider, as UnityConfig registers it, against the Exchange stand-in
    /// </summary>
    public class ExchangeTests
    {
        /// <summary>
        /// Room used for every booking here; the self-test uses a different room.
        /// </summary>
        const string Room = "alpha.room@example.com";
        readonly HttpClient client = Service.Client();

        [Fact]
        public async Task ListsRoomsOfTheRoomLists()
        {
            var rooms = await Service.Read(await client.GetAsync("rooms"));
            Assert.Equal(new[] { "alpha.room@example.com", "beta.room@example.com", "gamma.room@example.com" }, rooms.Select(r => (string)r["id"]));
        }

        [Fact]
        public async Task ReadsRoom()
        {
            var room = await Service.Read(await client.GetAsync("rooms/" + Room));
            Assert.Equal("Alpha Room", (string)room["name"]);
        }

        [Fact]
        public async Task ReadsServiceAccountAsMe()
        {
            // people/me answers with the account the service signs in as, not with a room.
            var me = await Service.Read(await client.GetAsync("people/me"));
            Assert.Equal("service@example.com", (string)me["id"]);
            Assert.Equal("Room Service", (string)me["name"]);
        }

        [Fact]
        public async Task BooksMeeting()
        {
            var meeting = await Service.Book(client, Room, "Standup", Service.Time(10), Service.Time(40));
            Assert.Equal("Standup", (string)meeting["title"]);
            Assert.Equal(Room, (string)meeting["room"]["id"]);
            Assert.Equal("service@example.com", (string)meeting["organizer"]["id"]);
            // A title with characters that are special in XML must come back unchanged after the
            // round trip through the provider.
            Assert.Equal("Q&A <Standup>", (string)(await Service.Book(client, Room, "Q&A <Standup>", Service.Time(10), Service.Time(40)))["title"]);
        }

        [Fact]
        public async Task ListsMeetingsInTheWindow()
        {
            var inside = await Service.Book(client, Room, "Inside", Service.Time(100), Service.Time(130));
            var outside = await Service.Book(client, Room, "Outside", Service.Time(300), Service.Time(330));
            // The window spans 90 to 200 minutes from now: Inside (100 to 130) lies in it and
            // Outside (300 to 330) starts after its end.
            var listed = await Service.Read(await client.GetAsync("rooms/" + Room + "/events?start=" + Service.Time(90) + "&end=" + Service.Time(200)));
            Assert.Contains((string)inside["id"], listed.Select(e => (string)e["id"]));
            Assert.DoesNotContain((string)outside["id"], listed.Select(e => (string)e["id"]));
        }

        [Fact]
        public async Task ReadsMeeting()
        {
            var booked = await Service.Book(client, Room, "Review", Service.Time(50), Service.Time(80));
            var meeting = await Service.Read(await client.GetAsync("rooms/" + Room + "/events/" + booked["id"]));
            Assert.Equal("Review", (string)meeting["title"]);
            // The start string from the booking must match the one read back exactly.
            Assert.Equal((string)booked["start"], (string)meeting["start"]);
        }

        [Fact]
        public async Task ChecksInAndRenames()
        {
            var booked = await Service.Book(client, Room, "Planning", Service.Time(0), Service.Time(30));
            // Sends a check-in and a new title together with an empty metadata object.
            var updated = await Service.Read(await client.PutAsync("rooms/" + Room + "/events/" + booked["id"], Service.Json(new { isCheckedIn = true, title = "Planning & checked in", metadata = new { } })));
            Assert.True((bool)updated["isCheckedIn"]);
            Assert.Equal("Planning & checked in", (string)updated["title"]);
            // The key returned after an update differs from the key at booking.
            Assert.NotEqual((string)booked["key"], (string)updated["key"]);
        }

        [Fact]
        public async Task EndingEarlyFreesTheMinuteBeforeAndExtendingKeepsTheTime()
        {
            var booked = await Service.Book(client, Room, "Workshop", "2030-01-01T10:00:00Z", "2030-01-01T11:00:00Z");
            string url = "rooms/" + Room + "/events/" + booked["id"];
            // Moving the end from 11:00 to 10:30 comes back as 10:29, one minute earlier, while
            // moving it later to 11:30 comes back unchanged.
            var ended = await Service.Read(await client.PutAsync(url, Service.Json(new { end = "2030-01-01T10:30:00Z", metadata = new { } })));
            Assert.Equal("2030-01-01T10:29:00Z", (string)ended["end"]);
            var extended = await Service.Read(await client.PutAsync(url, Service.Json(new { end = "2030-01-01T11:30:00Z", metadata = new { } })));
            Assert.Equal("2030-01-01T11:30:00Z", (string)extended["end"]);
        }

        [Fact]
        public async Task CancelsMeeting()
        {
            var booked = await Service.Book(client, Room, "Retro", Service.Time(200), Service.Time(230));
            string url = "rooms/" + Room + "/events/" + booked["id"];
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync(url)).StatusCode);
        }

        [Fact]
        public async Task SelfTestReportsEachResult()
        {
            // With a known room all nine self-test checks pass and the page is HTML; with an
            // unknown room only three of the nine pass.
            var response = await client.GetAsync("test?room=beta.room@example.com");
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("Tests: 9, Passed: 9, Failed: 0", await response.Content.ReadAsStringAsync());
            Assert.Contains("Tests: 9, Passed: 3, Failed: 6", await (await client.GetAsync("test?room=nobody@example.com")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ErrorPaths()
        {
            // An empty title is refused with 400, an unknown event id gives 404 and an unknown
            // room gives 404 from GetRoom.
            var emptyTitle = await client.PostAsync("rooms/" + Room + "/events", Service.Json(new { title = "", start = Service.Time(0), end = Service.Time(30) }));
            Assert.Equal(HttpStatusCode.BadRequest, emptyTitle.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("rooms/" + Room + "/events/unknown")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("rooms/nobody@example.com")).StatusCode);
        }
    }
}
