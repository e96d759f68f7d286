using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Mfa.OfflineWizard;

namespace Zalmevik.DirectAuthorize.SysTray
{
   /// <summary>
   /// Interaction logic for OfflineNotification.xaml
   /// </summary>
   public partial class OfflineNotification
   {
      #region UI properties
      /// <summary>
      /// Title
      /// </summary>
      public string Title
      {
         get { return (string)GetValue(TitleProperty); }
         set { SetValue(TitleProperty, value); }
      }
      // Using a DependencyProperty as the backing store for Title.  This enables animation, styling, binding, etc...
      public static readonly DependencyProperty TitleProperty =
          DependencyProperty.Register("Title", typeof(string), typeof(OfflineNotification), new FrameworkPropertyMetadata(""));

      /// <summary>
      /// Description
      /// </summary>
      public string Description
      {
         get { return (string)GetValue(DescriptionProperty); }
         set { SetValue(DescriptionProperty, value); }
      }
      // Using a DependencyProperty as the backing store for Description.  This enables animation, styling, binding, etc...
      public static readonly DependencyProperty DescriptionProperty =
          DependencyProperty.Register("Description", typeof(string), typeof(OfflineNotification), new FrameworkPropertyMetadata(""));

      /// <summary>
      /// Extra description
      /// </summary>
      public string ExtraDescription
      {
         get { return (string)GetValue(ExtraDescriptionProperty); }
         set { SetValue(ExtraDescriptionProperty, value); }
      }
      // Using a DependencyProperty as the backing store for ExtraDescription.  This enables animation, styling, binding, etc...
      public static readonly DependencyProperty ExtraDescriptionProperty =
          DependencyProperty.Register("ExtraDescription", typeof(string), typeof(OfflineNotification), new FrameworkPropertyMetadata(""));
      #endregion

      #region Events
      /// <summary>
      /// Open event
      /// </summary>
      public static readonly RoutedEvent OpenEvent =
         EventManager.RegisterRoutedEvent("Open", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(OfflineNotification));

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
      public OfflineNotification()
      {
         // The handler is attached before InitializeComponent; it is empty, and the fade-in comes
         // from the XAML trigger on the same event.
         Open += OfflineNotification_Open;

         InitializeComponent();
      }

      /// <summary>
      /// Handles Open event
      /// </summary>
      private void OfflineNotification_Open(object sender, RoutedEventArgs e)
      {
      }

      /// <summary>
      /// Handles the completed event of FadeOut storyboard
      /// </summary>
      private void OnFadeOutCompleted(object sender, EventArgs e)
      {
         // Assumes the control is hosted directly as a Popup's child; any other parent makes this
         // cast throw.
         Popup popup = (Popup) Parent;
         popup.IsOpen = false;
      }

      /// <summary>
      /// Closes the notice before the wizard dialog opens so the popup does not stay over it;
      /// errors are only logged.
      /// </summary>
      private void TextBlock_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
      {
         try
         {
            using (Wizard wizard = new Wizard())
            {
               // Close this notification
               Popup popup = (Popup) Parent;
               popup.IsOpen = false;

               // Called inside the using block, so the wizard is disposed once the dialog returns
               // or throws.
               wizard.ShowWizardDialog();
            }
         }
         catch (Exception ex)
         {
            Log.Error("Failed to show offline wizard: {0}", ex);
         }
      }
   }
}
