/*
 * Builds the entire window in code rather than markup: two views stacked in one grid cell, a
 * centred sign-in card and a vertically scrolling station view made of a header, a hidden about
 * panel and a four-row station grid. Local helper functions produce the repeated pieces and close
 * over one shared set of brushes and one NameScope. Every element given a Name is passed through
 * Register as it is constructed, and the scope is attached to the window and completed only after
 * the whole tree exists. Window title, icon and size limits are set in the same pass, and only the
 * sign-in view starts visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DorviVel.StationBridge;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Parsed once for the type. The avares scheme addresses a resource packed into the assembly
    /// named by the host part, so the icon has to ship as an Avalonia resource at that path; if it
    /// is absent, AssetLoader.Open in LoadIcon throws and BuildLayout stops before any content is
    /// assigned.
    /// </summary>
    private static readonly Uri IconUri = new("avares://DorviVel Station Bridge/Assets/station-bridge-icon.png");

    /// <summary>
    /// Builds the tree bottom-up into local variables so each section can be placed into its parent
    /// later. The window shows none of it until Content is assigned near the end, and names resolve
    /// through the window only after the scope is attached and completed in the final two
    /// statements.
    /// </summary>
    private void BuildLayout()
    {
        // One scope holds every registered name from both views, so names must be unique across
        // the login view and the bridge view together, not just within each view; registering a
        // second, different element under a name that is already taken is rejected by the scope.
        var names = new NameScope();

        // The brushes are immutable, so one instance can back the Background, BorderBrush or
        // Foreground of many elements at once; changing one element's look means assigning it
        // another brush rather than editing these. The two status-pill brushes and the frequency
        // foreground further down are created inline and are not shared.
        var panelBackground = new ImmutableSolidColorBrush(0xFF07182C);
        var accentBorder = new ImmutableSolidColorBrush(0xFF22D3EE);
        var panelBorder = new ImmutableSolidColorBrush(0xFF1E4266);
        var mutedText = new ImmutableSolidColorBrush(0xFF9BBADA);
        var faintText = new ImmutableSolidColorBrush(0xFF6F95BA);
        var errorText = new ImmutableSolidColorBrush(0xFFFCA5A5);
        var sectionText = new ImmutableSolidColorBrush(0xFF67E8F9);
        var bodyText = new ImmutableSolidColorBrush(0xFFC9DCF0);
        var statusText = new ImmutableSolidColorBrush(0xFFB9D6F2);
        var tileBackground = new ImmutableSolidColorBrush(0xFF081A2F);

        // Returns its argument with its static type intact, which lets a registered element sit
        // directly inside a collection or object initializer. The object initializer runs before
        // Register is entered, so Name is already set when it is read here; every element passed
        // in must therefore carry a Name set in its own initializer.
        T Register<T>(T element) where T : StyledElement
        {
            // Registration only records the name in the scope; it does not make the element a
            // child of anything, so each registered element still has to be placed into the tree
            // by the code that created it.
            names.Register(element.Name!, element);
            return element;
        }

        // Each call opens the asset stream again and decodes a new Bitmap, then closes the stream.
        // The window icon and every badge therefore get their own instance.
        Bitmap LoadIcon()
        {
            // The Bitmap constructor reads the image from the stream while the using scope is
            // still open, which is why the stream can be disposed as soon as the bitmap is
            // returned.
            using var stream = AssetLoader.Open(IconUri);
            return new Bitmap(stream);
        }

        // Caption text with no direct styling: its look comes only from the label class, so a
        // change to that class's style changes every caption made here, and also ComPortLabel,
        // which sets the same class by hand so that it can be registered.
        TextBlock Label(string text) => new TextBlock { Text = text, Classes = { "label" } };

        // Section titles share a fixed size, weight and colour; only the letter spacing varies
        // between calls, 1.4 for the station cards and about panel and 1.2 for the two cards in
        // the share-and-log row.
        TextBlock SectionHeader(string text, double letterSpacing) => new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = sectionText,
            LetterSpacing = letterSpacing
        };

        // Builds a square frame around a freshly decoded icon. The image area is the size less
        // twice the border and twice the padding: for the sign-in badge, 104 − 2×1.5 − 2×7 = 87
        // units, and for the header badge, 56 − 2×1 − 2×4 = 46. All three calls keep the corner
        // radius at a quarter of the size (26/104, 14/56). Stretch.Uniform keeps the picture's
        // aspect ratio inside that area.
        Border IconBadge(double size, double cornerRadius, double borderThickness, double padding,
            HorizontalAlignment alignment = HorizontalAlignment.Stretch) => new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(cornerRadius),
            Background = panelBackground,
            BorderBrush = accentBorder,
            BorderThickness = new Thickness(borderThickness),
            Padding = new Thickness(padding),
            HorizontalAlignment = alignment,
            Child = new Image { Source = LoadIcon(), Stretch = Stretch.Uniform }
        };

        // One of the three equal columns of the status strip. The caller registers the value
        // TextBlock before passing it in, so the tile itself has no name and only the value text
        // can be looked up; the column goes on the tile through the attached Grid.Column property
        // because the tile, not the value, is the grid's child.
        Border StateTile(int column, string caption, TextBlock value) => new Border
        {
            [Grid.ColumnProperty] = column,
            Background = tileBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(11),
            Child = new StackPanel { Children = { Label(caption), value } }
        };

        // Lays out caption, meter and readout in an Auto, star, Auto grid. Only the caption is
        // left without a column and lands in column 0; the meter and readout must arrive with
        // Grid.Column 1 and 2 already set, as both call sites do, or they would share column 0 and
        // overlap the caption. The star column gives the bar whatever width the caption and
        // readout leave.
        Grid MeterRow(string caption, ProgressBar meter, TextBlock readout) => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 9,
            Children =
            {
                new TextBlock { Text = caption, FontWeight = FontWeight.Bold },
                meter,
                readout
            }
        };

        // The title belongs to the window itself; the heading texts inside the views are separate
        // TextBlocks and do not follow it.
        Title = "DorviVel Station Bridge";
        // First of the LoadIcon calls; the window icon holds its own decoded bitmap, separate from
        // the three badge bitmaps.
        Icon = new WindowIcon(LoadIcon());
        // Starts at 1120 by 760; the minimums below let the user shrink the window by at most 240
        // units of width and 140 of height.
        Width = 1120;
        Height = 760;
        MinWidth = 880;
        MinHeight = 620;
        // Centres the window on screen when it first appears; together with the fixed starting
        // size this decides where it opens.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Sign-in view: a grid whose only child is a fixed-width card centred both ways, so the
        // card keeps its 470-unit width and sits in the middle however large the window grows. It
        // sets no IsVisible, so it is the view on screen when Content is first assigned, while
        // BridgeView starts hidden. Its named children are the two text boxes, the remember
        // checkbox, the status border and text, and the two buttons.
        var loginView = Register(new Grid
        {
            Name = "LoginView",
            Children =
            {
                new Border
                {
                    // Fixed width for the whole sign-in column; wrapped texts inside break against
                    // this width less the 36-unit padding on each side (470 − 72 = 398) and any
                    // border thickness. PasswordBox is an ordinary TextBox whose PasswordChar only
                    // masks what is drawn; its Text still holds the typed characters. The status
                    // border starts hidden, so LoginStatusText takes no space until the border is
                    // shown, and the remember checkbox starts ticked.
                    Width = 470,
                    Padding = new Thickness(36),
                    Classes = { "card" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Spacing = 18,
                        Children =
                        {
                            IconBadge(104, 26, 1.5, 7, HorizontalAlignment.Center),
                            new StackPanel
                            {
                                Spacing = 5,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Heading and subtitle sit in their own stack with 5-unit
                                        // spacing, tighter than the 18 between the card's main
                                        // sections, so they read as one block; the subtitle wraps
                                        // and centres within the card's width.
                                        Text = "Station Bridge",
                                        FontSize = 31,
                                        FontWeight = FontWeight.Black,
                                        HorizontalAlignment = HorizontalAlignment.Center
                                    },
                                    new TextBlock
                                    {
                                        Text = "Sign in to connect this Windows computer to your home radio.",
                                        Foreground = mutedText,
                                        FontSize = 14,
                                        TextAlignment = TextAlignment.Center,
                                        TextWrapping = TextWrapping.Wrap
                                    }
                                }
                            },
                            new StackPanel
                            {
                                Spacing = 7,
                                Children =
                                {
                                    Label("Callsign"),
                                    Register(new TextBox
                                    {
                                        Name = "CallsignBox",
                                        Watermark = "Your DorviVel callsign",
                                        FontSize = 16
                                    })
                                }
                            },
                            new StackPanel
                            {
                                Spacing = 7,
                                Children =
                                {
                                    Label("Password"),
                                    Register(new TextBox
                                    {
                                        Name = "PasswordBox",
                                        PasswordChar = '●',
                                        Watermark = "Your DorviVel password",
                                        FontSize = 16
                                    })
                                }
                            },
                            Register(new CheckBox
                            {
                                Name = "RememberLoginBox",
                                Content = "Remember this station securely on this Windows account",
                                IsChecked = true
                            }),
                            Register(new Border
                            {
                                Name = "LoginStatusBorder",
                                Background = panelBackground,
                                BorderBrush = panelBorder,
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(10),
                                Padding = new Thickness(12),
                                IsVisible = false,
                                Child = Register(new TextBlock
                                {
                                    Name = "LoginStatusText",
                                    Foreground = errorText,
                                    TextWrapping = TextWrapping.Wrap
                                })
                            }),
                            Register(new Button
                            {
                                Name = "SignInButton",
                                Classes = { "primary" },
                                Content = "Sign in to Station Bridge",
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                FontSize = 16
                            }),
                            new TextBlock
                            {
                                Text = "Your password is sent only to the secure DorviVel sign-in service and is never saved by this application.",
                                Foreground = faintText,
                                FontSize = 11,
                                TextAlignment = TextAlignment.Center,
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = "Built and coded by Alex Morgan",
                                Foreground = mutedText,
                                FontSize = 12,
                                FontWeight = FontWeight.Bold,
                                TextAlignment = TextAlignment.Center
                            },
                            Register(new Button
                            {
                                Name = "LoginSupportButton",
                                Content = "WeldaTo support",
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Padding = new Thickness(18, 8)
                            })
                        }
                    }
                }
            }
        });

        // Header card across the top of the bridge view. Its Auto, star, Auto grid keeps the badge
        // at its own width on the left, gives the name and subtitle all remaining width, and
        // pushes the Station and About buttons to the right edge. HeaderVersionText starts with a
        // descriptive line and is registered, so its text can be replaced through the scope. The
        // header sits outside StationPanel and AboutPanel, so its visibility does not depend on
        // either.
        var header = new Border
        {
            Margin = new Thickness(18, 18, 18, 0),
            Classes = { "card" },
            Padding = new Thickness(14, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 14,
                Children =
                {
                    IconBadge(56, 14, 1, 4),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // The badge lands in column 0 because IconBadge sets no column;
                                // this stack is placed in column 1 explicitly.
                                Text = "DorviVel Station Bridge",
                                FontSize = 22,
                                FontWeight = FontWeight.Black
                            },
                            Register(new TextBlock
                            {
                                Name = "HeaderVersionText",
                                Text = "Secure home station link for Remote Rig",
                                Foreground = mutedText,
                                FontSize = 13
                            })
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Register(new Button
                            {
                                Name = "StationTabButton",
                                Classes = { "primary" },
                                Content = "Station",
                                Padding = new Thickness(18, 8)
                            }),
                            Register(new Button
                            {
                                Name = "AboutTabButton",
                                Content = "About",
                                Padding = new Thickness(18, 8)
                            })
                        }
                    }
                }
            }
        };

        // About panel, hidden at build time. It sits in the same vertical stack as the header and
        // StationPanel, between them, so if both panels were visible they would appear one above
        // the other; nothing here ties one panel's visibility to the other's. The content stack is
        // capped at 760 units and left-aligned, so on a wide window the text does not stretch
        // across the whole card. AboutVersionText has no initial text and stays empty until
        // assigned.
        var aboutPanel = Register(new Border
        {
            Name = "AboutPanel",
            Margin = new Thickness(18),
            Classes = { "card" },
            IsVisible = false,
            Child = new StackPanel
            {
                Spacing = 12,
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new StackPanel
                    {
                        // Horizontal row of the large badge and the title; the badge keeps its
                        // fixed 104-unit square while the title stack is centred vertically
                        // against it.
                        Orientation = Orientation.Horizontal,
                        Spacing = 16,
                        Children =
                        {
                            IconBadge(104, 26, 1.5, 7),
                            new StackPanel
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The body texts below wrap within the 760-unit cap; the
                                        // feature list uses literal newline characters with bullet
                                        // glyphs inside one TextBlock rather than separate
                                        // elements, so it wraps and styles as a single text.
                                        Text = "DorviVel Station Bridge",
                                        FontSize = 26,
                                        FontWeight = FontWeight.Black
                                    },
                                    Register(new TextBlock
                                    {
                                        Name = "AboutVersionText",
                                        Foreground = sectionText,
                                        FontSize = 14,
                                        FontWeight = FontWeight.Bold
                                    })
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = bodyText,
                        FontSize = 14,
                        Text = "Station Bridge runs on the computer connected to your radio. It links your station to DorviVel Remote Rig so you can tune, change mode, listen and transmit from anywhere, with encrypted audio."
                    },
                    SectionHeader("WHAT IT DOES", 1.4),
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = bodyText,
                        FontSize = 13,
                        Text = "• Controls your radio over CAT: Yaesu, Icom (CI-V), Kenwood, Elecraft, FlexRadio, or any other radio through Hamlib.\n• Sends receive audio to Remote Rig and plays your microphone into the radio when you transmit.\n• Transmit safety: a transmit time limit and band lock keep the station inside the amateur bands.\n• Test radio checks your CAT settings without transmitting.\n• Updates itself automatically when a new version is released."
                    },
                    SectionHeader("BUILT BY", 1.4),
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = bodyText,
                        FontSize = 13,
                        Text = "Built and coded by Alex Morgan\nWeldaTo Development Inc."
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            Register(new Button
                            {
                                Name = "AboutWebsiteButton",
                                Classes = { "primary" },
                                Content = "DorviVel.com",
                                Padding = new Thickness(16, 8)
                            }),
                            Register(new Button
                            {
                                Name = "AboutHelpButton",
                                Content = "Remote Rig help",
                                Padding = new Thickness(16, 8)
                            }),
                            Register(new Button
                            {
                                Name = "AboutSupportButton",
                                Content = "WeldaTo support",
                                Padding = new Thickness(16, 8)
                            })
                        }
                    },
                    new TextBlock
                    {
                        Foreground = faintText,
                        FontSize = 11,
                        Text = "Copyright © 2026 WeldaTo Development Inc. All rights reserved."
                    }
                }
            }
        });

        // Left card of the station's first row, holding radio, port, audio and startup settings.
        // Every ComboBox in it is built without items, so each list is empty when the layout is
        // created. Its rows are grids whose first column is star-sized and whose later columns are
        // Auto, so fixed-width boxes keep their width and the first field absorbs any change in
        // the card's width.
        var connectCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 13,
                Children =
                {
                    SectionHeader("CONNECT TO THE HOME STATION", 1.4),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new StackPanel
                            {
                                // RadioModelBox stretches across the star column but never
                                // narrower than 220 units; its drop-down list is capped at 420
                                // units tall and scrolls past that. PttMethodBox keeps a fixed 160
                                // in the Auto column.
                                Spacing = 6,
                                Children =
                                {
                                    Label("Radio"),
                                    Register(new ComboBox
                                    {
                                        Name = "RadioModelBox",
                                        MinWidth = 220,
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        MaxDropDownHeight = 420
                                    })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 6,
                                Children =
                                {
                                    Label("PTT keyed by"),
                                    Register(new ComboBox { Name = "PttMethodBox", Width = 160 })
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new StackPanel
                            {
                                // The port caption is the only caption in this card built by hand
                                // and registered, as ComPortLabel, so its text can be changed
                                // while still using the label class. CivPanel in column 2 starts
                                // hidden and then takes no width. CivAddressBox's watermark is
                                // only a hint: its Text stays empty until something is typed.
                                Spacing = 6,
                                Children =
                                {
                                    Register(new TextBlock
                                    {
                                        Name = "ComPortLabel",
                                        Text = "CAT port",
                                        Classes = { "label" }
                                    }),
                                    Register(new ComboBox
                                    {
                                        Name = "ComPortBox",
                                        MinWidth = 220,
                                        HorizontalAlignment = HorizontalAlignment.Stretch
                                    })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 6,
                                Children =
                                {
                                    Label("CAT baud"),
                                    Register(new ComboBox { Name = "BaudRateBox", Width = 130 })
                                }
                            },
                            Register(new StackPanel
                            {
                                Name = "CivPanel",
                                [Grid.ColumnProperty] = 2,
                                Spacing = 6,
                                IsVisible = false,
                                Children =
                                {
                                    Label("CI-V address (hex)"),
                                    Register(new TextBox
                                    {
                                        Name = "CivAddressBox",
                                        Width = 130,
                                        Watermark = "94"
                                    })
                                }
                            })
                        }
                    },
                    Register(new Grid
                    {
                        Name = "HamlibPanel",
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 10,
                        IsVisible = false,
                        Children =
                        {
                            new StackPanel
                            {
                                // HamlibPanel, hidden at build time, is a whole row in the card's
                                // stack, and the stack closes up around it while it is hidden. The
                                // model number box keeps 170 units in its Auto column and the
                                // address box fills the rest. Both watermarks are hints and never
                                // become the boxes' Text. RadioNoteText, next, likewise starts
                                // hidden and empty.
                                Spacing = 6,
                                Children =
                                {
                                    Label("Hamlib model number"),
                                    Register(new TextBox
                                    {
                                        Name = "HamlibModelBox",
                                        Width = 170,
                                        Watermark = "e.g. 3073 = IC-7300"
                                    })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 6,
                                Children =
                                {
                                    Label("rigctld address"),
                                    Register(new TextBox
                                    {
                                        Name = "HamlibAddressBox",
                                        Watermark = "127.0.0.1:4532"
                                    })
                                }
                            }
                        }
                    }),
                    Register(new TextBlock
                    {
                        Name = "RadioNoteText",
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12,
                        Foreground = mutedText,
                        IsVisible = false
                    }),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new StackPanel
                            {
                                // Row of transmit-safety settings. The band-lock checkbox sits in
                                // the star column and TestRadioButton in the last Auto column, so
                                // the button stays at the right edge; both are bottom-aligned to
                                // line up with the boxes under the captions rather than with the
                                // captions. BandLockBox sets no IsChecked, so it starts unticked.
                                Spacing = 6,
                                Children =
                                {
                                    Label("TX time limit"),
                                    Register(new ComboBox { Name = "TxLimitBox", Width = 130 })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 6,
                                Children =
                                {
                                    Label("Amateur bands for"),
                                    Register(new ComboBox { Name = "ItuRegionBox", Width = 190 })
                                }
                            },
                            Register(new CheckBox
                            {
                                Name = "BandLockBox",
                                [Grid.ColumnProperty] = 2,
                                Content = "Band lock (ham bands only)",
                                VerticalAlignment = VerticalAlignment.Bottom
                            }),
                            Register(new Button
                            {
                                Name = "TestRadioButton",
                                [Grid.ColumnProperty] = 3,
                                Content = "Test radio",
                                VerticalAlignment = VerticalAlignment.Bottom
                            })
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new StackPanel
                            {
                                // The two star columns split the row evenly for the input and
                                // output device lists, less the 10-unit gap between them.
                                Spacing = 6,
                                Children =
                                {
                                    Label("Radio RX input (radio USB audio)"),
                                    Register(new ComboBox { Name = "AudioInputBox" })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 6,
                                Children =
                                {
                                    Label("Radio TX output (radio USB audio)"),
                                    Register(new ComboBox { Name = "AudioOutputBox" })
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            Register(new Button
                            {
                                Name = "RefreshDevicesButton",
                                Content = "Refresh devices"
                            }),
                            Register(new Button
                            {
                                Name = "AutoDetectButton",
                                [Grid.ColumnProperty] = 1,
                                Content = "Auto-detect radio audio"
                            }),
                            Register(new CheckBox
                            {
                                Name = "AutoStartBox",
                                [Grid.ColumnProperty] = 2,
                                Content = "Start with Windows",
                                VerticalAlignment = VerticalAlignment.Center
                            }),
                            Register(new CheckBox
                            {
                                Name = "AutoReconnectBox",
                                [Grid.ColumnProperty] = 3,
                                Content = "Reconnect and restore automatically",
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Right
                            }),
                            Register(new Button
                            {
                                Name = "SaveSettingsButton",
                                [Grid.ColumnProperty] = 4,
                                Content = "Save settings"
                            })
                        }
                    }
                }
            }
        };

        // Right card of the first row, placed in column 1 of the shared row grid. It shows the
        // signed-in identity, the start/stop and refresh buttons, and three status tiles. Every
        // status text here is seeded with a starting value (OFFLINE, WAITING, RX, a default bridge
        // name and a status sentence), so the card shows readable text from the moment it is
        // built.
        var bridgeCard = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new Grid
                    {
                        // Title in the star column and status pill in the Auto column, so the pill
                        // hugs the card's right edge whatever the title's length. The pill's
                        // corner radius of 999 is far larger than its height, which gives it fully
                        // rounded ends.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // This title repeats SectionHeader's settings by hand because it
                                // also needs vertical centring against the taller pill, which the
                                // helper does not set.
                                Text = "STATION BRIDGE",
                                FontSize = 12,
                                FontWeight = FontWeight.Bold,
                                Foreground = sectionText,
                                LetterSpacing = 1.4,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 1,
                                Background = new ImmutableSolidColorBrush(0xFF28152D),
                                BorderBrush = new ImmutableSolidColorBrush(0xFF7F1D3B),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(999),
                                Padding = new Thickness(13, 7),
                                Child = Register(new TextBlock
                                {
                                    Name = "TopStatusText",
                                    Text = "OFFLINE",
                                    Foreground = errorText,
                                    FontWeight = FontWeight.Bold,
                                    FontSize = 11,
                                    HorizontalAlignment = HorizontalAlignment.Center
                                })
                            }
                        }
                    },
                    Register(new TextBlock
                    {
                        Name = "BridgeNameText",
                        Text = "Home Station",
                        FontSize = 25,
                        FontWeight = FontWeight.Black
                    }),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            Register(new TextBlock
                            {
                                Name = "SignedInCallsignText",
                                Text = "Signed in",
                                Foreground = mutedText,
                                VerticalAlignment = VerticalAlignment.Center
                            }),
                            Register(new Button
                            {
                                Name = "SignOutButton",
                                [Grid.ColumnProperty] = 1,
                                Content = "Sign out",
                                Padding = new Thickness(13, 7)
                            })
                        }
                    },
                    new Border
                    {
                        Background = panelBackground,
                        BorderBrush = panelBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(14),
                        Child = Register(new TextBlock
                        {
                            Name = "BridgeStatusText",
                            Text = "Configure the radio and press Start Station Bridge.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = statusText
                        })
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            Register(new Button
                            {
                                Name = "StartStopButton",
                                Classes = { "primary" },
                                Content = "Start Station Bridge",
                                FontSize = 15
                            }),
                            Register(new Button
                            {
                                Name = "RefreshRigButton",
                                [Grid.ColumnProperty] = 1,
                                Content = "Refresh rig state"
                            })
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                        ColumnSpacing = 8,
                        Children =
                        {
                            StateTile(0, "CAT", Register(new TextBlock
                            {
                                Name = "CatStateText",
                                Text = "OFFLINE",
                                FontWeight = FontWeight.Bold
                            })),
                            StateTile(1, "TURN AUDIO", Register(new TextBlock
                            {
                                Name = "AudioStateText",
                                Text = "WAITING",
                                FontWeight = FontWeight.Bold
                            })),
                            StateTile(2, "PTT", Register(new TextBlock
                            {
                                Name = "PttStateText",
                                Text = "RX",
                                FontWeight = FontWeight.Bold
                            }))
                        }
                    }
                }
            }
        };

        // Second row of StationPanel. The four star weights total 3.65 and share the width left
        // after three 16-unit gaps: at 1000 units across, 952 remain and the columns come out near
        // 300, 170, 170 and 313. The frequency uses Consolas, a monospaced font, so its digits
        // keep their positions as the value changes.
        var liveRadioCard = new Border
        {
            [Grid.RowProperty] = 1,
            Classes = { "card" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.15*,0.65*,0.65*,1.2*"),
                ColumnSpacing = 16,
                Children =
                {
                    new StackPanel
                    {
                        // The frequency stack fills its cell from the top while the band, mode and
                        // meter stacks are centred vertically; FrequencyText starts as a dash and
                        // the unit line under it is fixed text.
                        Children =
                        {
                            Label("LIVE RADIO"),
                            Register(new TextBlock
                            {
                                Name = "FrequencyText",
                                Text = "—",
                                FontFamily = new FontFamily("Consolas"),
                                FontSize = 36,
                                FontWeight = FontWeight.Black,
                                Foreground = new ImmutableSolidColorBrush(0xFFF8FAFC)
                            }),
                            new TextBlock { Text = "Hz · VFO A", Foreground = faintText }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Label("BAND"),
                            Register(new TextBlock
                            {
                                Name = "BandText",
                                Text = "—",
                                FontSize = 24,
                                FontWeight = FontWeight.Bold
                            })
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Label("MODE"),
                            Register(new TextBlock
                            {
                                Name = "ModeText",
                                Text = "—",
                                FontSize = 24,
                                FontWeight = FontWeight.Bold
                            })
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 3,
                        Spacing = 9,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            MeterRow("RX",
                                Register(new ProgressBar
                                {
                                    Name = "RxMeter",
                                    [Grid.ColumnProperty] = 1,
                                    Minimum = 0,
                                    Maximum = 100,
                                    Height = 12
                                }),
                                Register(new TextBlock
                                {
                                    Name = "RxMeterText",
                                    [Grid.ColumnProperty] = 2,
                                    Text = "0%",
                                    Width = 46,
                                    TextAlignment = TextAlignment.Right
                                })),
                            MeterRow("TX",
                                Register(new ProgressBar
                                {
                                    Name = "TxMeter",
                                    [Grid.ColumnProperty] = 1,
                                    Minimum = 0,
                                    Maximum = 100,
                                    Height = 12
                                }),
                                Register(new TextBlock
                                {
                                    Name = "TxMeterText",
                                    [Grid.ColumnProperty] = 2,
                                    Text = "0 W",
                                    Width = 46,
                                    TextAlignment = TextAlignment.Right
                                }))
                        }
                    }
                }
            }
        };

        // Third row: share card and activity log side by side at 1.15 to 0.85, so after the
        // 14-unit gap the share card takes 1.15 / 2 = 57.5% of the remaining width.
        // BroadcastToggle starts off, while AutoResumeLiveRadioBox starts ticked.
        var shareAndLogRow = new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("1.15*,0.85*"),
            ColumnSpacing = 14,
            Children =
            {
                new Border
                {
                    // Share card. The read-only ShareUrlBox takes the star column and the copy and
                    // open buttons keep their natural widths to its right; being read-only, the
                    // box lets the user select its text but not edit it.
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new Grid
                            {
                                // Title block in the star column and BroadcastToggle in the Auto
                                // column, centred vertically so it lines up with the two-line
                                // title.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // The subtitle here sets no wrapping, unlike the
                                        // explanatory texts in the about panel, so it stays on one
                                        // line however narrow the card becomes.
                                        Children =
                                        {
                                            SectionHeader("SHARE FREQUENCY & LIVE RADIO", 1.2),
                                            new TextBlock
                                            {
                                                Text = "Publish frequency, band, mode and live radio receiver audio without a camera.",
                                                Foreground = mutedText
                                            }
                                        }
                                    },
                                    Register(new ToggleSwitch
                                    {
                                        Name = "BroadcastToggle",
                                        [Grid.ColumnProperty] = 1,
                                        Content = "Broadcast Live",
                                        VerticalAlignment = VerticalAlignment.Center
                                    })
                                }
                            },
                            new Border
                            {
                                Background = panelBackground,
                                BorderBrush = panelBorder,
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(11),
                                Padding = new Thickness(12),
                                Child = Register(new TextBlock
                                {
                                    Name = "BroadcastStatusText",
                                    Text = "Live sharing is off.",
                                    Foreground = statusText
                                })
                            },
                            Register(new CheckBox
                            {
                                Name = "AutoResumeLiveRadioBox",
                                Content = "Restore Share Frequency & Live Radio with Windows when it was last broadcasting",
                                IsChecked = true
                            }),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                ColumnSpacing = 8,
                                Children =
                                {
                                    Register(new TextBox
                                    {
                                        Name = "ShareUrlBox",
                                        IsReadOnly = true,
                                        Watermark = "The public live link appears when Broadcast Live starts"
                                    }),
                                    Register(new Button
                                    {
                                        Name = "CopyShareButton",
                                        [Grid.ColumnProperty] = 1,
                                        Content = "Copy link"
                                    }),
                                    Register(new Button
                                    {
                                        Name = "OpenShareButton",
                                        [Grid.ColumnProperty] = 2,
                                        Content = "Open Live Radio"
                                    })
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            SectionHeader("BRIDGE ACTIVITY", 1.2),
                            Register(new TextBox
                            {
                                Name = "LogBox",
                                IsReadOnly = true,
                                AcceptsReturn = true,
                                TextWrapping = TextWrapping.NoWrap,
                                FontFamily = new FontFamily("Consolas"),
                                FontSize = 11,
                                Height = 150,
                                [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto
                            })
                        }
                    }
                }
            }
        };

        // Fourth row of StationPanel, drawn with the same panel brushes as the inline status boxes
        // rather than the card class. The credit text takes the star column, so the update and
        // support buttons stay together at the right edge.
        var footer = new Border
        {
            [Grid.RowProperty] = 3,
            Background = panelBackground,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        // Centred vertically so the single line sits level with the padded buttons
                        // beside it.
                        Text = "Built and coded by Alex Morgan",
                        Foreground = mutedText,
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Register(new Button
                    {
                        Name = "CheckUpdatesButton",
                        [Grid.ColumnProperty] = 1,
                        Content = "Check for updates",
                        Padding = new Thickness(16, 8)
                    }),
                    Register(new Button
                    {
                        Name = "SupportButton",
                        [Grid.ColumnProperty] = 2,
                        Content = "WeldaTo support",
                        Padding = new Thickness(16, 8)
                    })
                }
            }
        };

        // Grid of four Auto rows, filled by each child's Grid.Row: the first-row grid, the live
        // radio card, the share-and-log row and the footer. Auto rows suit a grid inside a
        // vertical ScrollViewer, where the available height is unbounded; each row takes its
        // content's height, and the scroll viewer scrolls once the total passes the window's
        // height.
        var stationPanel = Register(new Grid
        {
            Name = "StationPanel",
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 14,
            Children =
            {
                new Grid
                {
                    // Row 0 is its own two-column grid, so the connect and bridge cards split the
                    // width 1.1 to 0.9 independently of the columns in the rows below; at 1000
                    // units across, 986 remain after the gap and the cards get about 542 and 444.
                    [Grid.RowProperty] = 0,
                    ColumnDefinitions = new ColumnDefinitions("1.1*,0.9*"),
                    ColumnSpacing = 14,
                    Children = { connectCard, bridgeCard }
                },
                liveRadioCard,
                shareAndLogRow,
                footer
            }
        });

        // Bridge view, hidden at build time. Disabling horizontal scrolling makes the content
        // measure against the viewport's width; with unbounded width the star columns throughout
        // the station panel would fall back to their content size instead of sharing the window.
        // Vertical scrolling appears only when the stacked header, about panel and station panel
        // are taller than the window.
        var bridgeView = Register(new ScrollViewer
        {
            Name = "BridgeView",
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Children = { header, aboutPanel, stationPanel }
            }
        });

        // A grid with no row or column definitions puts both views in its one cell, one over the
        // other; which view shows depends only on their IsVisible values, and the login view,
        // added first, would be drawn beneath the bridge view if both were visible.
        Content = new Grid
        {
            Children = { loginView, bridgeView }
        };

        // Attaching the scope to the window makes it the scope for name lookups from the window
        // and its descendants, which is how the registered names become findable.
        NameScope.SetNameScope(this, names);
        // Completing the scope marks registration as finished, and any Register after this point
        // is refused, so every named element has to be created in the tree above before this call.
        names.Complete();
    }
}
