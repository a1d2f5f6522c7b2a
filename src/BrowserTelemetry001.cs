/*
 * A Unity component with one empty string-taking method, both marked [Preserve] so code stripping
 * keeps them.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace SeltaVik
{
    [Preserve]
    public sealed class BrowserTelemetry001 : MonoBehaviour
    {
        [Preserve]
        public void BrowserTelemetryObserve001(string request) { }
    }
}
