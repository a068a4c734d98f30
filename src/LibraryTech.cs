/*
 * Holds one tech id, and converts a set of researched ids to and from an array of one-entry
 * dictionaries keyed "id", the form LibraryHelper saves and loads.
 */
using System.Collections.Generic;

public class LibraryTech {
  public string id;                 // the id of the tech in gameConf

  public LibraryTech() {
  }

  public LibraryTech(string id) {
    this.id = id;
  }

  /// <summary>
  /// The array follows the set's enumeration order.
  /// </summary>
  public static object[] GetSaveObjects(HashSet<string> techTracks) {
    Dictionary<string, object>[] library = new Dictionary<string, object>[techTracks.Count];
    int i = 0;
    foreach (string techTrack in techTracks) {
      Dictionary<string, object> state = new Dictionary<string, object>();
      state["id"] = techTrack;
      library[i] = state;
      i++;
    }
    return library;
  }

  /// <summary>
  /// Adds nothing unless the argument is a Dictionary&lt;string, object&gt;[]. Entries without "id"
  /// are skipped, and ids already in the set are kept.
  /// </summary>
  public static void LoadObjects(HashSet<string> techTracks, object tta) {
    if (tta is Dictionary<string, object>[]) {
      foreach (Dictionary<string, object> state in tta as Dictionary<string, object>[]) {
        if (state.ContainsKey("id")) {
          techTracks.Add((string) state["id"]);
        }
      }
    }
  }
}
