using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GalbeRa.Backup.App.Controls;

/// Relie le texte d'un PasswordBox à une propriété du modèle de vue (vers le modèle, et vidé quand le modèle le vide).
public static class SecretBox
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(SecretBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    // Chaque PasswordBox, abonné une fois pour toutes : le rappel de changement n'est pas appelé tant que la valeur liée égale
    // la valeur par défaut (""), ce qui est le cas de départ de toutes les propriétés liées.
    static SecretBox() =>
        EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnPasswordChanged));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is PasswordBox box && box.Password != (string?)e.NewValue)
            box.Password = (string?)e.NewValue ?? string.Empty;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        if (BindingOperations.GetBindingExpression(box, TextProperty) is not null)
            SetText(box, box.Password);
    }
}
