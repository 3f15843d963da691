/*
 * The drawing tools, in the order of their editor buttons, which follow the Select button.
 */
namespace Snapy;

internal enum Tool { Pen, Highlighter, Arrow, Rect, Oval, Blur, Text, Number }
