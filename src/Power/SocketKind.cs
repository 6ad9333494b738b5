/*
 * Defines socket kinds as an enum with two values: Power and Signal.
 */
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace ValvaRel.Power
{
    public enum SocketKind
    {
        Power,
        Signal,
    }
}
