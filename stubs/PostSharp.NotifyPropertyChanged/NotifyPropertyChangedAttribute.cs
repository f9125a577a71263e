// Stand-in for PostSharp's [NotifyPropertyChanged] aspect, which no registry here serves: a marker
// only. The change notification itself is woven by PropertyChanged.Fody (the sample's
// FodyWeavers.xml) into every class that implements INotifyPropertyChanged.
using System;

namespace PostSharp.NotifyPropertyChanged
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NotifyPropertyChangedAttribute : Attribute
    {
    }
}
