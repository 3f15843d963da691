/*
 * The pen widths offered in the editor's width list, in list order.
 */
namespace Snapy;

internal enum Thickness { Thin, Medium, Thick }
