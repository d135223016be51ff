/*
 * Declares an empty configuration panel that has only the inherited ComponentConfigPanel
 * behaviour.
 */
using UnityEngine;

namespace weldetro
{
    public class ComponentConfigFuselage : ComponentConfigPanel
    {
    }
}
