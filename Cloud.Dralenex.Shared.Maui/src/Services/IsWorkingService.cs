/*
 * Counts operations in progress and publishes a busy flag through a BehaviorSubject. Each
 * WorkingScope increments the count when it is built and decrements it on Dispose, or on
 * finalization if it was never disposed. A using block therefore keeps the count balanced.
 * Subscribers get a new value only when the count crosses between zero and non-zero.
 */
using System.Reactive.Subjects;

namespace Cloud.Dralenex.Shared.Maui.Services;

public class IsWorkingService
{
    /// <summary>
    /// Starts false so that every subscriber receives a current value immediately.
    /// </summary>
    public BehaviorSubject<bool> IsWorkingSubject { get; } = new(false);

    private int _workingCount = 0;
    private bool _isWorking = false;

    #region Working

    internal void Increment()
    {
        this._workingCount++;
        UpdateSubjectIfNeeded();
    }

    internal void Decrement()
    {
        this._workingCount--;
        UpdateSubjectIfNeeded();
    }

    private void UpdateSubjectIfNeeded()
    {
        this._isWorking = this._workingCount > 0;

        // For example, two overlapping scopes move the count 1, 2, 1, 0, which emits only true and
        // then false.
        if (this.IsWorkingSubject.Value != this._isWorking)
        {
            this.IsWorkingSubject.OnNext(this._isWorking);
        }
    }

    public WorkingScope GetWorkingScope(WorkingScope? parentScope = null, string? scopeName = null)
    {
        return new WorkingScope(this, parentScope, scopeName);
    }

    #endregion
}

#region WorkingScope

public class WorkingScope : IDisposable
{
    readonly IsWorkingService _workingService;
    readonly string? _scopeName;
    readonly WorkingScope? _parentScope;

    public WorkingScope(IsWorkingService workingService, WorkingScope? parentScope = null, string? scopeName = null)
    {
        this._scopeName = scopeName;
        this._parentScope = parentScope;

        this._workingService = workingService;
        this._workingService.Increment();
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        // Skips the finalizer so the decrement does not run a second time after an explicit
        // Dispose.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        this._workingService.Decrement();
    }

    ~WorkingScope()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: false);
    }
}

#endregion
