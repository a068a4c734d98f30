using System;
using System.Collections.Generic;
using UnityEngine;


/* QuestProg Represents Progress of a Quest */
public struct QuestProg
{
    /// <summary>
    /// tags may be null in a default instance.
    /// </summary>
    public List<TagEnum> tags; 
    public int val;
}
