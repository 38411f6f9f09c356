/*
 * Immutable pairing of a shape index with its text.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed record CorelTextItem(int ShapeIndex, string Text);
