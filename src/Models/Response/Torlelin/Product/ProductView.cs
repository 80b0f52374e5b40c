/*
 * Describes a store product with validation limits, pricing, dimensions, SEO fields and links to
 * categories, posts and the store. Read-only properties derive availability, the effective
 * discount and sale price, a shipping-size check, and display copies of the code and name. Two
 * methods build the age-group and gender dropdown lists, each marking the entry that matches the
 * current value.
 */
using obrono.lib.helpers.Models.Response.Torlelin.Product;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product
{
    public class ProductView
    {
        [Key]
        public long IdProduto { get; set; }

        public long IdLoja { get; set; }

        [Required]
        [StringLength(200)]
        public string Nome { get; set; } = null!;

        [StringLength(300)]
        [Display(Name = "Descrição Curta")]
        public string DescricaoCurta { get; set; }

        [StringLength(8000)]
        [Display(Name = "Descrição Longa")]
        [Required]
        public string DescricaoLonga { get; set; }

        [Display(Name = "Imagem Principal")]
        [StringLength(30)]

        public string ImagemPrincipal { get; set; }

        [Required]
        [StringLength(20)]
        public string Codigo { get; set; } = null!;

        public string CodigoView
        {
            get => Codigo;
        }

        public string NomeView
        {
            get => Nome;
        }

        [StringLength(20)]
        public string GtinEan { get; set; }

        [StringLength(15)]
        public string Isbn { get; set; }

        [StringLength(20)]
        public string Mpn { get; set; }

        public decimal Peso { get; set; }

        public decimal Altura { get; set; }

        public decimal Largura { get;  set; }

        public decimal Profundidade { get; set; }

        public bool DimensoesCorreiosOk
        {
            get
            {
                // Checks fixed ranges: weight above 0 and at most 10, height 2 to 105, width 11 to
                // 105, depth 16 to 105, bounds included. A weight of 1.5 with height 10, width 15
                // and depth 20 passes; the same item with width 10 fails.
                var atLeastMinimum = (Peso > 0 && Altura >= 2 && Largura >= 11 && Profundidade >= 16);
                var atMostMaximum = (Peso <= 10 && Altura <= 105 && Largura <= 105 && Profundidade <= 105);
                if (atLeastMinimum && atMostMaximum) return true;
                return false;
            }
        }

        public int Quantidade { get; set; }

        [Display(Name = "Valor Venda")]
        [Required]
        public decimal ValorVendaProduto { get; set; }

        [Display(Name = "Valor Custo")]
        [Required]
        public decimal ValorCustoProduto { get; set; }

        public bool Venda { get; set; }

        [Display(Name = "Desconto")]
        public decimal? DescontoProduto { get; set; }

        public decimal? DescontoCategoria { get; set; }

        [StringLength(400)]
        public string? UrlSeo { get; set; }

        [StringLength(400)]
        public string? TituloSeo { get; set; }

        [StringLength(600)]
        public string? DescricaoSeo { get; set; }

        [StringLength(300)]
        public string? TagsSeo { get; set; }

        [StringLength(300)]
        public string? TermosPaginaSeo { get; set; }

        public bool Ativo { get; set; }

        private int _parcelaEmAte;
        public int ParcelaEmAte
        {
            // A stored zero reads back as 1, so an unset value never shows as 0; any other value,
            // negative included, is returned as set.
            get => _parcelaEmAte == 0 ? 1 : _parcelaEmAte;
            set => _parcelaEmAte = value;
        }

        public bool Disponivel
        {
            // True only when Quantidade is above zero; zero or negative stock counts as
            // unavailable.
            get => Quantidade > 0;
        }

        public decimal Desconto
        {
            get
            {
                // A positive product discount wins, then a positive category discount, otherwise
                // 0. Product null with category 10 gives 10; product 5 with category 10 gives 5;
                // product 0 with category null gives 0.
                if (DescontoProduto > 0 && DescontoProduto != null)
                    return DescontoProduto.Value;

                if (DescontoCategoria > 0 && DescontoCategoria != null)
                    return DescontoCategoria.Value;

                return 0;
            }
        }

        public decimal ValorVenda
        {
            get
            {
                var Disc = Desconto;
                // Treats Desconto as a percentage: a sale value of 80 with a discount of 25 gives
                // 80 × 0.75 = 60; with no discount the sale value is returned unchanged.
                if (Disc > 0M)
                    return ValorVendaProduto * (1 - Disc / 100M);

                return ValorVendaProduto;
            }
        }

        public long? IdProdutoPai { get; set; }

        public List<CategoryView> Categorias { get; set; }

        [Display(Name = "Marca")]
        public long IdMarca { get; set; }

        [Display(Name = "Condição")]
        public int IdCondicao { get; set; }

        [Display(Name = "Posts")]
        public List<PostView> Posts { get; set; }
        public bool CacheElastic { get; set; }

        public StoreView Loja { get; set; }

        [Display(Name = "Faixa Etária")]
        public string FaixaEtaria { get; set; }
        /// <summary>
        /// Builds a fresh list on every call and marks as selected the entry whose value equals
        /// FaixaEtaria; a null FaixaEtaria selects the empty "not applicable" entry, and a value
        /// matching no entry leaves none selected.
        /// </summary>
        public List<SelectListItem> ListaFaixaEtaria()
        {
            // Values are lowercase codes, compared with the stored field by exact, case-sensitive
            // string equality.
            var faixaEtaria = new List<SelectListItem>
            {
                new SelectListItem { Text = "Não aplicável", Value = "" },
                new SelectListItem { Text = "Recém-nascido", Value = "newborn" },
                new SelectListItem { Text = "3 a 12 meses", Value = "infant" },
                new SelectListItem { Text = "1 a 5 anos", Value = "toddler" },
                new SelectListItem { Text = "Infantil", Value = "kids" },
                new SelectListItem { Text = "Adulto", Value = "adult" }
            };
            faixaEtaria.ForEach(fe =>
            {
                if (fe.Value == (FaixaEtaria ?? ""))
                {
                    fe.Selected = true;
                }
                else
                {
                    fe.Selected = false;
                }
            });
            return faixaEtaria;
        }


        [Display(Name = "Gênero")]
        public string Genero { get; set; }

        /// <summary>
        /// Same pattern for gender: a null Genero selects the empty entry, and matching is
        /// case-sensitive, so "Female" selects nothing.
        /// </summary>
        public List<SelectListItem> ListaGeneros()
        {
            var genero = new List<SelectListItem>
            {
                new SelectListItem { Text = "Não aplicável", Value = "" },
                new SelectListItem { Text = "Feminino", Value = "female" },
                new SelectListItem { Text = "Masculino", Value = "male" },
                new SelectListItem { Text = "Unissex", Value = "unisex" }
            };
            genero.ForEach(fe =>
            {
                if (fe.Value == (Genero ?? ""))
                {
                    fe.Selected = true;
                }
                else
                {
                    fe.Selected = false;
                }
            });
            return genero;
        }
    }
}
