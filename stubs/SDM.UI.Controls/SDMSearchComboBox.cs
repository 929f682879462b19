// Stand-in for the host's searchable combo box (SDM.UI.Controls); a plain ComboBox here.
using System.Windows.Controls;

namespace SDM.UI.Controls;

public class SDMSearchComboBox : ComboBox
{
}
