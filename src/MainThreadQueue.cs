/*
 * Runs actions on Unity's main thread: Initialize creates one GameObject carrying the component
 * plus a synchronized queue, Enqueue adds actions from any thread, and Update drains and runs them
 * each frame. Before Initialize, Enqueue runs the action at once on the calling thread.
 */
using System;
using System.Collections;
using UnityEngine;

public class MainThreadQueue : MonoBehaviour
{
    private static MainThreadQueue instance;
    private static Queue queue;

    /// <summary>
    /// Don't manually attach MainThreadQueue.cs to any component. Call  MainThreadQueue.Initialize() instead.
    /// </summary>
    private MainThreadQueue()
    {
        if (instance != null)
            throw new Exception("MainThreadQueue is a singleton. Don't manually add MainThreadQueue to your scene." +
                                "Invoke MainThreadQueue.Initialize() anywhere in the main thread, and then proceed" +
                                "to use the available static methods.");
    }

    public static void Initialize()
    {
        if (instance == null)
        {
            queue = Queue.Synchronized(new Queue());
            GameObject a = new GameObject("MainThreadQueue");
            instance = a.AddComponent<MainThreadQueue>();
        }
    }

    public static void Enqueue(Action action)
    {
        if (queue == null)
        {
            action();
        }
        else
            queue.Enqueue(action);
    }

    void Update()
    {
        // Actions queued by a running action are also run in this same pass, because the loop
        // rechecks Count.
        while (queue.Count > 0)
        {
            Action action = queue.Dequeue() as Action;
            if (action != null)
                action();
        }
    }
}
