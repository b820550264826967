// tests/WidgetTests.cs drives the widget in the running program
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
