/*
 * Motor panel that uses the base panel's behaviour unchanged.
 */
using UnityEngine;
using UnityEngine.UI;
using weldetro;

namespace weldetro
{	
    public class ComponentConfigMotor : ComponentConfigPanel
    {		
		
    }
}
