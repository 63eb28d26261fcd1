/*
 * Payload for a new report: project token, user id, title, description, version, language, a type
 * byte and system info, all set by one constructor in parameter order.
 */
namespace NordeDexWebservice.Responses.Requests {
  public class ReportDtoPu {
    public ReportDtoPu(string             projectToken,       string userId,    string title, string description,
                     string             version,            string language, byte   type,
                     SystemInfoDtoPu        systemInfoDto) {
      this.projectToken  = projectToken;
      this.userId        = userId;
      this.title         = title;
      this.description   = description;
      this.version       = version;
      this.language      = language;
      this.type          = type;
      this.systemInfoDto = systemInfoDto;
    }

    public string           projectToken;
    public string           userId;
    public string           title;
    public string           description;
    public string           version;
    public string           language;
    public byte             type;
    /// <summary>
    /// Stores the reference that was passed in, so one SystemInfoDtoPu instance may be shared with
    /// a ReportDataDtoPu.
    /// </summary>
    public SystemInfoDtoPu systemInfoDto;
  }
}
