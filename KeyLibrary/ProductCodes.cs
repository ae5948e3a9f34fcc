/*
 * Maps each Products value to an integer code and back, building both tables once in the static
 * constructor. If any enum member has no codes, that constructor throws and the type cannot be
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;

namespace KeyLibrary
{
    internal static class ProductCodes
    {
        private static Dictionary<Products, int> productToCode;
        private static Dictionary<int, Products> codeToProduct;

        static ProductCodes()
        {
            var c = new Dictionary<Products, int[]>();
            c.Add(Products.SPV, new int[] { 0 });
            c.Add(Products.SPA, new int[] { 1 });
            c.Add(Products.SPP, new int[] { 2 });
            c.Add(Products.STT, new int[] { 3 });
            c.Add(Products.STP, new int[] { 4 });
            c.Add(Products.SSC, new int[] { 5, 7 });
            c.Add(Products.LEN, new int[] { 6 });
            c.Add(Products.PAS, new int[] { 8 });
            c.Add(Products.SPX, new int[] { 9 });
            c.Add(Products.CCP, new int[] { 10 });
            c.Add(Products.JAV, new int[] { 11 });
            c.Add(Products.RPP, new int[] { 12 });
            c.Add(Products.SX2, new int[] { 14 });
            c.Add(Products.VUE, new int[] { 15 });
            c.Add(Products.VMS, new int[] { 16 });
            c.Add(Products.VP6, new int[] { 17 });
            c.Add(Products.SDA, new int[] { 18 });
            c.Add(Products.AP6, new int[] { 19 });

            foreach(Products product in Enum.GetValues(typeof(Products)))
            {
                // A missing, null or empty entry fails here instead of later as a
                // KeyNotFoundException in GetCode.
                if(!c.ContainsKey(product) || c[product] == null || c[product].Length == 0) { throw new Exception("ProductCodes is not comprehensive"); }
            }
            
            // Only the first code counts forward, so GetCode(SSC) returns 5, never 7.
            productToCode = c.ToDictionary(kvp => kvp.Key, kvp => kvp.Value[0]);

            // Flattens every (code, product) pair, so both 5 and 7 map back to SSC; a code listed
            // twice would make ToDictionary throw.
            codeToProduct = c.SelectMany(kvp => kvp.Value.Select(code => Tuple.Create(code, kvp.Key))).ToDictionary(tup => tup.Item1, tup => tup.Item2);
        }

        public static int GetCode(Products product) => productToCode[product];

        /// <summary>
        /// Unknown codes give null, e.g. 13, which no product lists.
        /// </summary>
        public static Products? GetProduct(int code)
        {
            if(codeToProduct.ContainsKey(code)) { return codeToProduct[code]; }

            return null;
        }
    }
}
