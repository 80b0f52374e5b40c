/*
 * Gathers what a store's home page shows, keyed by store id: featured, most visited and
 * best-selling product lists, the home content entries, and the store itself.
 */
using obrono.lib.helpers.Models.Response.Torlelin.Product;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;

public class HomeItensMvcView
{
    [Key]
    public long IdLoja { get; set; }
    public List<CustomProductView> Destaques { get; set; }
    public List<CustomProductView> MaisVisitados { get; set; }
    public List<CustomProductView> MaisVendidos { get; set; }
    public List<EdicaoHomeView> Conteudos { get; set; }
    public StoreView Loja { get; set; }
}
