using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Zalmevik.DirectAuthorize.SysTray
{
   /// <summary>
   /// Interaction logic for WPFNotification.xaml
   /// </summary>
   public partial class WPFNotification
   {
      #region UI properties
      /// <summary>
      /// Desktop name
      /// </summary>
      public string DesktopName
      {
         get { return (string)GetValue(DesktopNameProperty); }
         // The setter stores the value with a label prefix, so the getter returns "Desktop: x"
         // after setting x. Bindings and styles write the dependency property directly and skip
         // the prefix.
         set { SetValue(DesktopNameProperty, "Desktop: " + value); }
      }
      // Using a DependencyProperty as the backing store for DesktopName.  This enables animation, styling, binding, etc...
      public static readonly DependencyProperty DesktopNameProperty =
          DependencyProperty.Register("DesktopName", typeof(string), typeof(WPFNotification), new FrameworkPropertyMetadata(""));

      /// <summary>
      /// Local role
      /// </summary>
      public string LocalRole
      {
         get { return (string)GetValue(LocalRoleProperty); }
         // Same prefixing as DesktopName: setting "Admin" stores "Local role: Admin".
         set { SetValue(LocalRoleProperty, "Local role: " + value); }
      }
      // Using a DependencyProperty as the backing store for LocalRole.  This enables animation, styling, binding, etc...
      public static readonly DependencyProperty LocalRoleProperty =
          DependencyProperty.Register("LocalRole", typeof(string), typeof(WPFNotification), new FrameworkPropertyMetadata(""));

      /// <summary>
      /// Network role
      /// </summary>
      public string NetworkRole
      {
         get { return (string)GetValue(NetworkRoleProperty); }
         // Same prefixing: setting "Ops" stores "Network role: Ops".
         set { SetValue(NetworkRoleProperty, "Network role: " + value); }
      }
      // Using a DependencyProperty as the backing store for NetworkRole.  This enables animation, styling, binding, etc...
      public static readonly DependencyProperty NetworkRoleProperty =
          DependencyProperty.Register("NetworkRole", typeof(string), typeof(WPFNotification), new FrameworkPropertyMetadata(""));
      #endregion

      #region Events
      /// <summary>
      /// Open event
      /// </summary>
      public static readonly RoutedEvent OpenEvent =
         EventManager.RegisterRoutedEvent("Open", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WPFNotification));

      /// <summary>
      /// CLR wrapper of the routing event
      /// </summary>
      public event RoutedEventHandler Open
      {
         add { AddHandler(OpenEvent, value); }
         remove { RemoveHandler(OpenEvent, value); }
      }
      #endregion

      /// <summary>
      /// Creator
      /// </summary>
      public WPFNotification()
      {
         // The handler is empty; the Open event exists to trigger the FadeIn storyboard in XAML.
         Open += WPFNotification_Open;

         InitializeComponent();
      }

      /// <summary>
      /// Handles Open event
      /// </summary>
      private void WPFNotification_Open(object sender, RoutedEventArgs e)
      {
      }

      /// <summary>
      /// Handles the completed event of FadeOut storyboard
      /// </summary>
      private void OnFadeOutCompleted(object sender, EventArgs e)
      {
         // Runs when a fade-out finishes; requires the control to be the direct child of a Popup,
         // else the cast throws.
         Popup popup = (Popup) Parent;
         popup.IsOpen = false;
      }
   }
}
