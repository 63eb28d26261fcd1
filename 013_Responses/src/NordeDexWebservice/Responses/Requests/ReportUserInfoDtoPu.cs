/*
 * Describes one report as a user sees it and exposes bindable properties through Unity.Properties.
 * Title and Description return the raw fields. StateText and StateColor derive a label and a tint
 * from state, votes, type and fixedGameVersion. Neither getter caches its result, so each read
 * recomputes from the public fields, and later changes to state or votes show up on the next
 * access.
 */
using Unity.Properties;
using UnityEngine;

namespace NordeDexWebservice.Responses.Requests {
  public class ReportUserInfoDtoPu {
    public ReportUserInfoDtoPu(int    id, string title,            string description, string version, byte   state, int votes,
                             string             devComment, string fixedGameVersion, long   time,    byte   type,  bool userHasVoted,
                             bool               moreVotesOfThisUserPossible) {
      this.id                          = id;
      this.title                       = title;
      this.description                 = description;
      this.version                     = version;
      this.state                       = state;
      this.votes                       = votes;
      this.devComment                  = devComment;
      this.fixedGameVersion            = fixedGameVersion;
      this.time                        = time;
      this.type                        = type;
      this.userHasVoted                = userHasVoted;
      this.moreVotesOfThisUserPossible = moreVotesOfThisUserPossible;
    }

    public int    id;
    public string title;
    public string description;
    public string version;
    public byte   state;
    public int    votes;
    public string devComment;
    public string fixedGameVersion;
    public long   time;
    public byte   type;
    public bool   userHasVoted;
    public bool   moreVotesOfThisUserPossible;

    /// <summary>
    /// [CreateProperty] registers these getters with Unity's property system, which lets them be
    /// bound. The plain fields are not marked.
    /// </summary>
    [CreateProperty]
    public string Title => title;

    [CreateProperty]
    public string Description => description;

    [CreateProperty]
    public string StateText {
      // Appends one localized string chosen by state. State 5, or any value above 8, matches no
      // case and returns an empty string.
      get {
        var text = "";
        switch (state) {
          case 0:
          case 4:
            // More than one vote swaps the plain Open label for a confirmation text, and type 1
            // picks the alternate key. A single vote or none keeps Open.
            if (votes > 1) {
              text += LocaManager.GetNordeDex(type == 1 ? "multiple requests" : "confirmed by other players");
              // The tiers are tested from the highest down, so only one suffix is added: 60 votes
              // gives " (50x)", 12 gives " (10x)", 7 gives " (5x)", and 2 to 4 add nothing.
              if (votes >= 50) {
                text += " (50x)";
              } else if (votes >= 10) {
                text += " (10x)";
              } else if (votes >= 5) {
                text += " (5x)";
              }
            } else {
              text += LocaManager.GetNordeDex("Open");
            }
            break;
          case 1:
            text += LocaManager.GetNordeDex("in progress by the developers");
            break;
          case 2:
            // This is the only state whose text takes an extra argument. fixedGameVersion is
            // passed along with the key.
            text += LocaManager.GetNordeDex(type == 1 ? "implemented in" : "fixed in update", fixedGameVersion);
            break;
          case 3:
            text += LocaManager.GetNordeDex("not reproducible");
            break;
          case 6:
            text += LocaManager.GetNordeDex("rejected by the developers");
            break;
          case 7:
            text += LocaManager.GetNordeDex("public voting");
            break;
          case 8:
            text += LocaManager.GetNordeDex("planned");
            break;
        }

        return text;
      }
    }

    [CreateProperty]
    public Color StateColor {
      get {
        // Shares tints across states: 1 with 8, and 2 with 7. Any unmatched state falls to opaque
        // Color.black, unlike the translucent tints.
        switch (state) {
          case 0:
          case 4:
            // Uses the same vote split as StateText: 1 vote or fewer gives the grey, and more
            // gives the orange, so the label and the colour always agree.
            if (votes <= 1) {
              return new Color(0.4f, 0.4f, 0.4f, 0.3f);
            }
            return new Color(1f, 0.6f, 0f, 0.4f);
          case 1:
          case 8:
            return new Color(0.2f, 0.6f, 1f, 0.4f);
          case 2:
          case 7:
            return new Color(0.2f, 0.8f, 0.3f, 0.4f);
          case 3:
            return new Color(0.6f, 0.6f, 0.2f, 0.3f);
          case 6:
            return new Color(0.8f, 0.3f, 0.3f, 0.4f);
          default:
            return Color.black;
        }
      }
    }
  }
}
