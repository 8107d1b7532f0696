/*
 * Holds an editable state snapshot and exposes its revision, which reads 0 when no state is held.
 */
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    public sealed class EditableHostOutcome
    {
        public EditableHostOutcome(EditableStateData state)
        {
            State = state;
        }

        public EditableStateData State { get; }
        public int Revision => State?.Revision ?? 0;
    }
}
