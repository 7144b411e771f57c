/*
 * Gives derived types a template for copying: Clone picks a type through CloneableGetType, builds
 * an instance through CloneableCreateInstance, then has the new object pull state from this one
 * through CopyFrom. Every step is virtual, so a subclass overrides only the part it needs, and the
 * base CopyFrom copies nothing.
 */
using System;
using System.Xml.Serialization;
using Tallavel.Exceptions;
using Tallavel.Utilities;

namespace Tallavel.Types
{
  [XmlInclude(typeof(SerializationBase))]
  public abstract class CloneableBase : DisposableBase, ICloneable, IEquatable<CloneableBase>
  {
    /// <summary>
    /// Set while Clone runs on this instance, so a re-entrant Clone on the same object returns null
    /// instead of recursing.
    /// </summary>
    private bool _inClone;

    protected CloneableBase()
    { }

    protected CloneableBase(ICloneable clone, CloneParameters parameters = null)
    {
      if (clone != null)
      {
        CopyFrom(clone, parameters);
      }
    }

    public virtual void CopyFrom(ICloneable o, CloneParameters parameters = null)
    { }

    public virtual object Clone(CloneParameters parameters = null)
    {
      if (_inClone)
      {
        return null;
      }
      _inClone = true;

      try
      {
        CloneableBase clone = CloneableCreateInstance(parameters);
        clone.CopyFrom(this, parameters);
        return clone;
      }
      finally
      {
        _inClone = false;
      }
    }

    #region ICloneable Interface

    object ICloneable.Clone()
    {
      return Clone();
    }

    #endregion

    protected virtual CloneableBase CloneableCreateInstance(CloneParameters parameters)
    {
      return CloneableCreateInstance(CloneableGetType(parameters), parameters);
    }

    protected virtual CloneableBase CloneableCreateInstance(Type type, CloneParameters parameters)
    {
      object[] constructorArgs = CloneableCreateInstanceGetConstructorArguments(type, parameters);

      // With no constructor arguments, the nonPublic flag lets a private or protected
      // parameterless constructor be used; with arguments, only a matching public constructor
      // qualifies.
      if (constructorArgs != null)
      {
        return (CloneableBase)Activator.CreateInstance(type, constructorArgs);
      }
      return (CloneableBase)Activator.CreateInstance(type, true);
    }

    protected virtual object[] CloneableCreateInstanceGetConstructorArguments(Type type, CloneParameters parameters)
    {
      return null;
    }

    protected virtual Type CloneableGetType(CloneParameters parameters)
    {
      return this.GetType();
    }

    #region IEquatable Members

    bool IEquatable<CloneableBase>.Equals(CloneableBase o)
    {
      return Equals(o);
    }

    #endregion
  }

}
