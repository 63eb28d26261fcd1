/*
 * Request pairing a steamId with a project token, with both public fields set by the constructor.
 */
namespace NordeDexWebservice.Responses.Requests {
  public class AddPlaytimeRequestDtoPu {
    public string steamId;

    public AddPlaytimeRequestDtoPu(string steamId, string projectToken) {
      this.steamId      = steamId;
      this.projectToken = projectToken;
    }

    public string projectToken;
  }
}
