/*
 * Serves GET people/{peopleid}. The injected IProvider looks up the person; a null answer becomes
 * 404 Not Found, and any other People object is returned with 200.
 */
namespace room_custom_provider.Controllers
{
    #region

    using System.Web.Http;
    using lib;
    using Models.People;

    #endregion

    public class PeopleController : ApiController
    {
        private readonly IProvider provider;

        public PeopleController(IProvider provider)
        {
            this.provider = provider;
        }

        [HttpGet, Route("people/{peopleid}")]
        public IHttpActionResult GetPeople(string peopleid)
        {
            People people = provider.GetPeople(peopleid);
            return people == null ? (IHttpActionResult)NotFound() : Ok(people);
        }
    }
}
