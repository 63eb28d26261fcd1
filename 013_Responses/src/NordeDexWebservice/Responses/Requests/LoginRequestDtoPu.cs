/*
 * Login request made of four strings, steamId, uuid, check and name, each assigned once by the
 * constructor.
 */
namespace NordeDexWebservice.Responses.Requests {
  public class LoginRequestDtoPu {
    public string steamId;

    public LoginRequestDtoPu(string steamId, string uuid, string check, string name) {
      this.steamId = steamId;
      this.uuid    = uuid;
      this.check   = check;
      this.name    = name;
    }

    public string uuid;
    public string check;
    public string name;
  }
}
