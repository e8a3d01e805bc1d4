/*
 * Turns analog stick or pad input into single menu steps with a delayed auto-repeat, and allows at
 * most one activation per frame. MenuInputRules holds small stateless decisions for releasing
 * input, restoring pad navigation and resuming sprint.
 */
using UnityEngine;

namespace YAPYAPExpanded;

internal sealed class MenuNavigation
{
    /// <summary>
    /// Starting at -100 keeps the first TakeActivation call from matching the current frame count.
    /// </summary>
    private int activationFrame=-100,heldDirection;
    private double nextRepeat;
    internal int Selected;
    internal bool TakeActivation()
    {
        if(activationFrame==Time.frameCount) return false;
        activationFrame=Time.frameCount;
        return true;
    }
    /// <summary>
    /// The double modulo keeps negative values in range: Wrap(-1,5) gives 4; a count of zero or
    /// less gives 0.
    /// </summary>
    internal static int Wrap(int value,int count)=>count>0?(value%count+count)%count:0;
    internal int Step(float x,float y,double now)
    {
        // One dominant axis, threshold 0.5, a first delay, then faster repeats.
        int direction=Mathf.Abs(y)>=Mathf.Abs(x)?y>0.5f?-1:y<-0.5f?1:0:x>0.5f?1:x<-0.5f?-1:0;
        if(direction==0){heldDirection=0;return 0;}
        if(direction!=heldDirection){heldDirection=direction;nextRepeat=now+0.35;return direction;}
        if(now<nextRepeat)return 0;
        nextRepeat=now+0.14;
        return direction;
    }
}

internal static class MenuInputRules
{
    /// <summary>
    /// Release needs more than one frame, and then either the input is no longer held or it has
    /// been held for at least 0.35 seconds.
    /// </summary>
    internal static bool ShouldRelease(int frames,double seconds,bool held)=>frames>1&&(!held||seconds>=0.35);
    /// <summary>
    /// Navigation is turned on only when the mode has just changed into padMode; while the mode
    /// stays the same, the previous flag is kept.
    /// </summary>
    internal static bool RestoreNavigation(bool previous,int previousMode,int currentMode,int padMode)=>previousMode!=currentMode?currentMode==padMode:previous;
    /// <summary>
    /// In toggle mode sprint resumes only if it was on before and the player is moving; otherwise
    /// it follows the held input.
    /// </summary>
    internal static bool ResumeSprint(bool toggle,bool previous,bool held,bool moving)=>toggle?previous&&moving:held;
}
