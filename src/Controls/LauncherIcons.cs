/*
 * Named icon choices for launcher link buttons and option entries.
 */
using System.Windows.Forms;

namespace VelnoBex.Launcher.Controls;

public enum LauncherLinkIcon { Coins, Discord, News }
public enum LauncherOptionIcon { None, Folder, Repair }
