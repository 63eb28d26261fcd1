/*
 * Ties a report id and a user id to one SystemInfoDtoPu. The constructor keeps the passed
 * reference rather than a copy.
 */
namespace NordeDexWebservice.Responses.Requests {
  public class ReportDataDtoPu {
    public ReportDataDtoPu(int reportId, string userId, SystemInfoDtoPu systemInfoDto) {
      this.reportId      = reportId;
      this.userId        = userId;
      this.systemInfoDto = systemInfoDto;
    }

    public int              reportId;
    public string           userId;
    public SystemInfoDtoPu systemInfoDto;
  }
}
