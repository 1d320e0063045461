/*
 * Shows a message body in one of three overlapping controls, picked by body kind: HTML in a web
 * browser, RTF as a flow document, plain text in a scrolling text box. Assigning the View binds it
 * as the DataContext and subscribes to its PropertyChanged. Every change of the View then feeds
 * its CurrentMessage into the Message setter. The setter renders only when the message or the
 * print-header options differ from the last render. Before choosing a control, the setter tries to
 * read encrypted or signed content, sorts the attachments and, for HTML, embeds inline attachments
 * and an optional print header.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace PSTReader.Views;

/// <summary>
///     Interaction logic for MessageBodyView.xaml
/// </summary>
public partial class MessageBodyView : UserControl
{
    /// <summary> The property for the <see cref="View" /> of this control</summary>
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View",
        typeof(View),
        typeof(MessageBodyView),
        new FrameworkPropertyMetadata(OnViewChanged));

    private readonly List<string> tempFileNames = new();
    /// <summary>
    /// Holds the message and the two options used for the last render, so the Message setter can
    /// tell whether anything changed.
    /// </summary>
    private MessageView lastKnownMessage;
    private bool lastKnownPrintHeaders;
    private bool lastKnownEmailType;

    private static readonly Dictionary<Process, string> dicProcess = new();

    /// <summary>Constructs a new instance of the <see cref="MessageBodyView" /> class. </summary>
    public MessageBodyView()
    {
        InitializeComponent();
        Loaded += MessageBodyView_Loaded;
    }

    private static void OnViewChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var bodyView = obj as MessageBodyView;
        // Sets the DataContext so that the XAML bindings resolve against the new View.
        bodyView.DataContext = bodyView.View;
        // The handler moves from a replaced View to the new one.
        if(args.OldValue is View oldView) oldView.PropertyChanged -= bodyView.View_PropertyChanged;
        // The View can be cleared, so the handler is attached only when there is a new one.
        if(bodyView.View != null) bodyView.View.PropertyChanged += bodyView.View_PropertyChanged;
    }

    /// <summary>Gets the view-level object.</summary>
    public View View
    {
        get => (View)GetValue(ViewProperty);
        set => SetValue(ViewProperty, value);
    }

    private void View_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The changed property's name is ignored, so any View change comes here. The Message
        // setter's own comparison filters out repeats.
        Message = View?.CurrentMessage;
    }

    private async void MessageBodyView_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>The three body controls overlap, so only the one for the body kind is shown.</summary>
    private void ShowBody(UIElement body)
    {
        foreach(UIElement control in new UIElement[] { scrollTextMessage, wbMessage, rtfMessage })
        {
            // Passing null, as the setter does for an unknown body kind, collapses all three
            // controls.
            control.Visibility = control == body ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Sets the current message to display.</summary>
    /// <value>The message</value>
    public MessageView Message
    {
        set
        {
            // Stops the same message from being parsed and rendered again each time an unrelated
            // property changes; a change of the print-header options renders it again.
            if(ReferenceEquals(value, lastKnownMessage) && View.DisplayPrintHeaders == lastKnownPrintHeaders
               && View.DisplayEmailType == lastKnownEmailType) return;

            // These are recorded before rendering. A message whose rendering throws is therefore
            // not tried again until the message or an option changes.
            lastKnownMessage = value;
            lastKnownPrintHeaders = View.DisplayPrintHeaders;
            lastKnownEmailType = View.DisplayEmailType;
            var item = value;
            try
            {
                if(item != null)
                {
                    // If reading the encrypted or signed content fails, the error is swallowed and
                    // the message is rendered as it already is.
                    if(item.IsEncryptedOrSigned)
                        try
                        {
                            item.ReadSignedOrEncryptedMessage(View.File);
                        }
                        catch
                        {
                        }

                    //Manage attachSelectedItems.Message.Attachments
                    item.SortAndSaveAttachments(item.Message.Attachments);

                    //Manage text and HTML
                    if(item.Message.IsBodyHtml)
                    {
                        ShowBody(wbMessage);
                        var text = item.Message.GetBodyAsHtmlString();
                        // Inline attachments are embedded only when a file is open, because their
                        // data comes from View.File.
                        if(item.MayHaveInlineAttachment && View.File != null) text = item.Message.EmbedAttachments(text, View.File);
                        if(text != null)
                        {
                            if(View.DisplayPrintHeaders) text = item.Message.EmbedHtmlPrintHeader(text, View.DisplayEmailType);

                            // The navigation is queued on the dispatcher, so it runs after the
                            // setter returns, using the text captured here.
                            Dispatcher.BeginInvoke(new Action(() => { wbMessage.NavigateToString(text); }));
                            if(item.MayHaveInlineAttachment) item.SortAndSaveAttachments(null);
                        }
                    }
                    else if(item.Message.IsBodyRtf)
                    {
                        ShowBody(rtfMessage);
                        var body = item.Message.GetBodyAsFlowDocument();
                        if(View.DisplayPrintHeaders)
                        {
                            // The header is inserted into the same FlowDocument in place before
                            // the document is shown.
                            item.Message.EmbedRtfPrintHeader(body, View.DisplayEmailType);
                        }

                        rtfMessage.Document = body;
                    }
                    else if(item.Message.IsBodyText)
                    {
                        ShowBody(scrollTextMessage);
                        var text = item.Body;
                        if(View.DisplayPrintHeaders) text = item.Message.EmbedTextPrintHeader(text, true, View.DisplayEmailType);

                        txtMessage.Text = text;
                        // Scrolls back to the top, so a newly shown message does not keep the
                        // previous message's scroll position.
                        scrollTextMessage.ScrollToHome();
                    }
                    else
                    {
                        ShowBody(null);
                    }
                }
                else
                {
                    rtfMessage.Document.Blocks.Clear();
                    txtMessage.Text = "";
                }
            }
            catch(Exception ex)
            {
                // Any error while parsing or rendering is shown to the user with the full
                // exception text instead of being thrown.
                MessageBox.Show(ex.ToString(), "Error reading message body");
            }
        }
    }
}
