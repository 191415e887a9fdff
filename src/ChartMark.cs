/*
 * Declares an empty Unity component class, adding no fields or behaviour.
 */
using UnityEngine;

namespace TamarackIsland;

internal sealed class ChartMark : MonoBehaviour { }
