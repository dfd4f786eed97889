using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Backup.App.Controls;

/// Relie le texte d'un PasswordBox à une propriété du modèle de vue (vers le modèle, et vidé quand le modèle le vide).
public static class SecretBox
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(SecretBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not PasswordBox box)
            return;
        box.PasswordChanged -= OnPasswordChanged;
        if (box.Password != (string?)e.NewValue)
            box.Password = (string?)e.NewValue ?? string.Empty;
        box.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetText(box, box.Password);
    }
}
