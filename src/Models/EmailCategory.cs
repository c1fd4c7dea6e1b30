namespace MeridianMail.Models;

/// <summary>The inbox's category chips; All shows every message.</summary>
public enum EmailCategory { All, Primary, Updates, Transactions, Newsletters }
