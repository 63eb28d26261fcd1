/*
 * Request that holds a comment text, a user id and a report data id, all set by the constructor.
 */
namespace NordeDexWebservice.Responses.Requests {
  public class AddCommentRequestDtoPu {
    public string comment;

    public AddCommentRequestDtoPu(string comment, string userId, int reportDataId) {
      this.comment      = comment;
      this.userId       = userId;
      this.reportDataId = reportDataId;
    }

    public string userId;
    public int    reportDataId;
  }
}
