/*
 * On the body with authority, each fixed step compares every signal buff's stack count with the
 * last seen count and runs the signal's action once for each added stack; for example, going from
 * 1 to 3 runs it twice. A drop in count only lowers the baseline.
 */
using RoR2;
using UnityEngine;

namespace Viltrumite
{
    /// Runs each signal's action once for every new stack of its buff on this body.
    public class SignalWatcher : MonoBehaviour
    {
        CharacterBody body;
        int[] last;

        void Start()
        {
            body = GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (!body || !body.hasEffectiveAuthority) return;
            var signals = Fighter.Signals;
            // A change in the number of signals resets every baseline to zero, so stacks already
            // present trigger again.
            if (last == null || last.Length != signals.Count) last = new int[signals.Count];
            for (int i = 0; i < signals.Count; i++)
            {
                int count = body.GetBuffCount(signals[i].Item1);
                for (int k = last[i]; k < count; k++) signals[i].Item2(body);
                last[i] = count;
            }
        }
    }
}
