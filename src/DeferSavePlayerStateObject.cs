/*
 * Defers player-state saving from construction until Dispose, for use in a using block.
 */
using System;

public class DeferSavePlayerStateObject : System.IDisposable {
  
  public DeferSavePlayerStateObject() {
    Main.GetInstance().StartDeferSavePlayerState();
  }
  
  public void Dispose() {
    Main.GetInstance().EndDeferSavePlayerState();
  }
  
}
