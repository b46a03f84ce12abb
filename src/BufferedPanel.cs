/*
 * Panel with double buffering on, so repaints draw off-screen without flicker.
 */
using System.Windows.Forms;

namespace Launcher;

internal class BufferedPanel : Panel
{
    public BufferedPanel() { DoubleBuffered = true; }
}
