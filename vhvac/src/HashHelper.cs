/*
 * Produces MD5 digests as lowercase hex with no dashes (32 characters). One method hashes a mod
 * list as sorted GUID:Version text. Another hashes the raw bytes of every DLL under a folder in
 * sorted path order. A third hashes one file, returning an empty string when the file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace vhvac;

public static class HashHelper
{
    public static string CreateMd5ForPlugins(List<ModInfo> mods) {
        // Sorting by GUID makes the hash independent of input order: [b 1.0, a 2.0] and [a 2.0, b
        // 1.0] both hash the text "a:2.0|b:1.0". File hashes are not part of this input.
        var sorted = mods.OrderBy(m => m.GUID).ToList();
        using (var md5 = MD5.Create()) {
            var combined = string.Join("|", sorted.Select(m => m.GUID + ":" + m.Version));
            var inputBytes = Encoding.UTF8.GetBytes(combined);
            return BitConverter.ToString(md5.ComputeHash(inputBytes)).Replace("-", "").ToLower();
        }
    }

    public static string CreateMd5ForFolder(string path) {
        var files = Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories)
            .OrderBy(p => p).ToList();

        using (var md5 = MD5.Create()) {
            for (int i = 0; i < files.Count; ++i) {
                byte[] fileBytes = File.ReadAllBytes(files[i]);
                // Earlier files are streamed with TransformBlock, and the last one finishes the
                // digest with TransformFinalBlock, which is what fills md5.Hash.
                if (i == files.Count - 1)
                    md5.TransformFinalBlock(fileBytes, 0, fileBytes.Length);
                else
                    md5.TransformBlock(fileBytes, 0, fileBytes.Length, fileBytes, 0);
            }
            // With no DLLs the loop never runs, so the digest is finalised here on empty input to
            // give md5.Hash a value.
            if (files.Count == 0)
                md5.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
        }
    }
    
    /// <summary>
    /// Berechnet den MD5 Hash einer einzelnen Datei.
    /// </summary>
    public static string ComputeFileHash(string filePath) {
        // A null, empty or missing path yields an empty string instead of an exception, so the
        // caller's ModInfo.Hash is then empty.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return "";
            
        using (var md5 = MD5.Create())
        using (var stream = File.OpenRead(filePath))
        {
            return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
        }
    }
}
