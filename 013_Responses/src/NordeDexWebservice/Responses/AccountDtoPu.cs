/*
 * Plain account record holding an id, a feedback mode byte and a registration time kept as a long.
 */
namespace NordeDexWebservice.Responses {
  public class AccountDtoPu {
    public int  id;
    public byte feedbackMode;
    public long registrationTime;
  }
}
