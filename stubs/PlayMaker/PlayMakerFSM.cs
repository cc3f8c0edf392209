// Stand-in for PlayMaker's state machine component: the state graphs are assets, so it keeps the
// events it got.
using System.Collections.Generic;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    public List<string> events = new List<string>();

    public void SendEvent(string eventName) { events.Add(eventName); }
}
