using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

/// <summary>
/// A form with a list of pooled items: Get gives an item for a data object, Release returns a container's items.
/// </summary>
public abstract class FormWithPool<T> : Form where T : VisualElement
{
    private readonly Stack<T> pool = new Stack<T>();
    private bool poolEnabled = true;

    /// <summary>
    /// Every Get makes a new item, for items that bind their data only once.
    /// </summary>
    protected void DisablePool()
    {
        poolEnabled = false;
        pool.Clear();
    }

    protected T Get(object data)
    {
        if (poolEnabled && pool.Count > 0)
        {
            var item = pool.Pop();
            item.dataSource = data;
            return item;
        }

        return (T)Activator.CreateInstance(typeof(T), data);
    }

    protected void Release(VisualElement container)
    {
        if (!poolEnabled)
            return;
        foreach (var item in container.Children().OfType<T>())
            pool.Push(item);
    }
}
