/*
 * Unity component that holds a reference to an EntityController.
 */
using UnityEngine;

public class Root : MonoBehaviour
{
    public EntityController entity;
}
