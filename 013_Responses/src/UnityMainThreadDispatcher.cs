using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from any thread on the main thread, in the scene object's next Update, in queue order.
/// Actions queued while a batch runs wait for the next Update.
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static UnityMainThreadDispatcher instance;
    private readonly Queue<Action> queue = new Queue<Action>();

    /// <summary>
    /// The scene's dispatcher, or null when the scene has none.
    /// </summary>
    public static UnityMainThreadDispatcher Instance() => instance;

    public void Enqueue(Action action)
    {
        lock (queue)
            queue.Enqueue(action);
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        Action[] batch;
        lock (queue)
        {
            batch = queue.ToArray();
            queue.Clear();
        }

        foreach (var action in batch)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
