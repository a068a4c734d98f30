using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Inputs is typed as IEnumerable of IInput, while enumerating the observer itself yields T.
/// </summary>
public interface IInputObserver<T> : IEnumerable<T> where T : IInput
{
    /** Number of things that the observer considers signals */
    int Count { get; }

    /** is it inputservices time to gather observations? */
    bool ShouldObserve(float deltaTime);

    /** gather observations */
    void Observe(float deltaTime);

    /** the inputs corresponding to the observations this frame */
    IEnumerable<IInput> Inputs { get; }
}
