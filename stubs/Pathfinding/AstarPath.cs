// Stand-in for AstarPath (A* Pathfinding Project): the scene's pathfinder. It holds the graphs, runs graph work
// items, and answers path requests in its Update, so a request made in a frame is answered in the next one.
using System;
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

public class AstarPath : MonoBehaviour
{
    public static AstarPath active;

    public NavGraph[] graphs = new NavGraph[0];

    private readonly List<Action> workItems = new List<Action>();
    private readonly List<Path> pathQueue = new List<Path>();

    public void AddWorkItem(Action action)
    {
        workItems.Add(action);
    }

    /// <summary>Runs the queued work items now, and those they add.</summary>
    public void FlushWorkItems()
    {
        while (workItems.Count > 0)
        {
            var item = workItems[0];
            workItems.RemoveAt(0);
            item();
        }
    }

    internal static void StartPath(Path path)
    {
        active.pathQueue.Add(path);
    }

    private void Awake()
    {
        active = this;
    }

    private void OnDestroy()
    {
        if (active == this)
        {
            active = null;
        }
    }

    private void Update()
    {
        FlushWorkItems();

        var paths = pathQueue.ToArray();
        pathQueue.Clear();

        foreach (var path in paths)
        {
            if (path.canceled)
            {
                continue;
            }

            path.Calculate();
            path.owner?.PathCompleted(path);
            path.callback?.Invoke(path);
        }
    }
}
