/*
 * An event argument type that carries no data beyond EventArgs itself.
 */
using System;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ElementPropertyChangedEventArgs : EventArgs
    {
    }
}
