// Placeholders for parts that later issues own (shared/DESIGN.md): each throws
// until its issue writes the real code where the class lives.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace light
{
}
