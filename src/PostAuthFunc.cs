/*
 * Signature taking a URL, transport data and post bytes, and returning a string.
 */
using UnityEngine;

public delegate string PostAuthFunc(string URLtoUse, ServerTransportData data, byte[] postData);
