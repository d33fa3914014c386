/*
 * Wraps internal Unity editor objects and reaches their non-public members through reflection.
 * EditorWindowProxy gives an EditorWindow modal showing, its docked state, removal from its dock
 * area and its m_Parent host view. That view is wrapped as DockAreaProxy when its runtime type is
 * UnityEditor.DockArea and as HostViewProxy otherwise, and leads on to its container window.
 * EditorWindowProxy's methods and Docked log and swallow reflection failures, while Parent and the
 * other proxies let exceptions propagate.
 */
using System;
using System.Reflection;
using UnityEditor;
using Zalvenia.Teltatix.Log;

namespace Zalvenia.Teltatix.Unity
{
  internal class UnityClassProxy
  {
    /// <summary>
    /// The wrapped editor object, used as the instance for every reflected call in the subclasses.
    /// </summary>
    protected object Target { get;private set; }

    protected UnityClassProxy(object o)
    {
      Target = o;
    }
  }
  internal class EditorWindowProxy: UnityClassProxy
  {
    private readonly ILogger _logger = Logger.Get<EditorWindowProxy>();

    public EditorWindowProxy(EditorWindow o):base(o)
    {
    }

    public void ShowModal()
    {
      try
      {
        Type ewType = typeof(EditorWindow);
        // The lookup includes public and non-public flags. If the method isn't found, mi is null,
        // Invoke throws, and the error is logged.
        MethodInfo mi = ewType.GetMethod("ShowModal", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        mi.Invoke(Target, new object[]{});
      }
      catch (Exception e)
      {
        _logger.Exception(e);
      }
    }

    public bool Docked
    {
      get
      {
        try
        {
          Type ewType = typeof(EditorWindow);
          var pi = ewType.GetProperty("docked", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
          return (bool)pi.GetValue(Target, new object[] { });
        }
        catch (Exception e)
        {
          _logger.Exception(e);
        }
        // Reached only after a logged failure, so an unreadable state is reported as docked.
        return true;
      }
    }

    public void RemoveFromDockArea()
    {
      try
      {
        Type ewType = typeof(EditorWindow);
        MethodInfo mi = ewType.GetMethod("RemoveFromDockArea", BindingFlags.NonPublic | BindingFlags.Instance);
        mi.Invoke(Target, new object[] {});
      }
      catch (Exception e)
      {
        _logger.Exception(e);
      }
    }

    public void SetWindowID(string id)
    {
      try
      {
        // A null Parent or Window throws here, and the error is logged rather than propagated.
        Parent.Window.WindowID = id;
      }
      catch (Exception e)
      {
        _logger.Error(e);
      }
    }

    public HostViewProxy Parent
    {
      get
      {
        Type ewType = typeof(EditorWindow);
        FieldInfo fi = ewType.GetField("m_Parent", BindingFlags.NonPublic | BindingFlags.Instance);
        if (fi != null)
        {
          var o = fi.GetValue(Target);
          if (o != null)
          {
            // The type is compared by its full name, because DockArea cannot be referenced
            // directly from this code.
            if (o.GetType().FullName == "UnityEditor.DockArea")
            {
              return new DockAreaProxy(o);
            }
            else
            {
              return new HostViewProxy(o);
            }
          }
        }
        
        // Null when the m_Parent field is missing or holds no value.
        return null;
      }
    }
  }

  internal class HostViewProxy: UnityClassProxy
  {
    public HostViewProxy(object o):base(o)
    {
    }

    public ContainerWindowProxy Window
    {
      get
      {
        Type ewType = typeof(EditorWindow);
        // m_Window is declared on UnityEditor.View, so the field is read through that type, taken
        // from the editor assembly.
        var viewType = ewType.Assembly.GetType("UnityEditor.View");
        var fi = viewType.GetField("m_Window", BindingFlags.NonPublic | BindingFlags.Instance);
        var o = fi.GetValue(Target);
        if (o != null) return new ContainerWindowProxy(o);
        return null;
      }
    }
  }

  internal class DockAreaProxy : HostViewProxy
  {
    public DockAreaProxy(object o) : base(o)
    {

    }

    public void RemoveTab(EditorWindow window)
    {
      Type ewType = typeof(EditorWindow);
      var dockType = ewType.Assembly.GetType("UnityEditor.DockArea");
      // The overload is picked by its exact EditorWindow parameter. Without binding flags, only
      // public methods are found.
      var mi = dockType.GetMethod("RemoveTab", new Type[] { ewType });
      mi.Invoke(Target, new object[] { window} );
    }
  }

  internal class ContainerWindowProxy : UnityClassProxy
  {
    public ContainerWindowProxy(object o):base(o)
    {

    }

    public string WindowID
    {
      get
      {
        Type ewType = typeof(EditorWindow);
        var clsType = ewType.Assembly.GetType("UnityEditor.ContainerWindow");
        var pi = clsType.GetProperty("windowID", BindingFlags.NonPublic | BindingFlags.Instance);
        return null;
      }
      set
      {
        Type ewType = typeof(EditorWindow);
        var clsType = ewType.Assembly.GetType("UnityEditor.ContainerWindow");
        var pi = clsType.GetProperty("windowID", BindingFlags.NonPublic | BindingFlags.Instance);
      }
    }

    public void Close()
    {
      Type ewType = typeof(EditorWindow);
      var clsType = ewType.Assembly.GetType("UnityEditor.ContainerWindow");
      var mi = clsType.GetMethod("Close");
      mi.Invoke(Target, new object[] { });
    }
  }
}
