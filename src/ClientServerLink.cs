/*
 * Callback signature that receives one ServerTransportData value from a transfer.
 */
using UnityEngine;

public delegate void DataTransferCallback( ServerTransportData data );
