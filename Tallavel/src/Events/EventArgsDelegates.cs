/*
 * Delegate signatures for events across the project; each takes the raising object as sender and a
 * matching event-args type, either plain or generic over a payload type, such as the ResourceFile
 * that the resource manager relays with its events.
 */
#region


#endregion

// ReSharper disable once CheckNamespace

namespace Tallavel.Events
{
    public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);

    public delegate void GenericEventHandler<T>(object sender, GenericEventArgs<T> e);

    public delegate void GenericEventHandler<T, TU>(object sender, GenericEventArgs<T, TU> e);

    public delegate void CancelEventHandler(object sender, CancelEventArgs e);

    public delegate void HandledEventHandler(object sender, HandledEventArgs e);

    public delegate void GenericCancelEventHandler<T>(object sender, GenericCancelEventArgs<T> e);

    public delegate void GenericHandledEventHandler<T>(object sender, GenericHandledEventArgs<T> e);

    public delegate void ExceptionCancelEventHandler(object sender, ExceptionCancelEventArgs e);

    public delegate void GenericExceptionEventHandler<T>(object sender, GenericExceptionEventArgs<T> e);

    public delegate void GenericExceptionCancelEventHandler<T>(object sender, GenericExceptionCancelEventArgs<T> e);

    public delegate void GenericExceptionHandledEventHandler<T>(object sender, GenericExceptionHandledEventArgs<T> e);

    /// <summary>
    /// ResourceFile raises events of the plain form; ResourceFileManager re-raises them in the
    /// generic form, with the file as payload together with the exception and cancel flag.
    /// </summary>
    public delegate void OperationCompleteEventHandler(object sender, OperationCompleteEventArgs e);

    public delegate void OperationCompleteEventHandler<T>(object sender, OperationCompleteEventArgs<T> e);
}
