/*
 * Prints, for each file argument, whether DonorLogoPolicy accepts it as a PNG, and its size.
 */
using System;
using System.IO;
using SolbeLor.Sponsorship;

foreach (var file in args)
{
    Console.WriteLine(DonorLogoPolicy.IsValidPng(File.ReadAllBytes(file), out var width, out var height)
        ? $"{file}: valid {width}x{height}"
        : $"{file}: invalid");
}
