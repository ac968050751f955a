/*
 * Holds the raven dialogue as static arrays of lines, grouped by situation: arrival, three nagging
 * tones, night, getting into bed, a series of episodes, reruns and dreams. Each inner string array
 * is one beat. Each string in a beat is one line, starting with a speaker prefix of "H:" or "M:",
 * so a two-string beat is a short exchange. Episodes adds one more level of nesting, holding one
 * array of beats per episode. Dream lines have no prefix, and two beats in one episode hold a
 * tilde and a number instead of a spoken line.
 */
using System;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>
    /// Lines for Hugin and Munin. Easy to edit.
    /// </summary>
    internal static class StoryLines
    {
        // What they say when they first meet.
        public static readonly string[][] Arrival = new string[][]
        {
            new string[] { "H:Hail, warrior! Oh. You've come out exactly where you went in. How... unremarkable." },
            new string[] { "H:You look tired. Very tired. Have you thought about a bed? I think about beds for you." },
        };

        // Early on, he's polite but slightly embarrassed. The humour is understated.
        public static readonly string[][] Polite = new string[][]
        {
            new string[] { "H:The ancestors rested when the sun went down. Just a thought. A wise, ancient thought." },
            new string[] { "H:A bed is a simple thing. Wood, a fur, a roof. You have built far harder." },
            new string[] { "H:The Allfather wants you rested. Well. I want you rested. He'd agree if he were listening." },
            new string[] { "H:Sleep restores the body. I'm told. By people who sleep." },
            new string[] { "H:I flew all this way with one message. It is: sleep. That was the whole message." },
            new string[] { "H:You're doing very well. You'd do even better lying down with your eyes closed." },
            new string[] { "H:A fur, a pillow, a crackling fire... Sorry, I was describing your bed. You remember it?" },
        };

        // Mid stage, dry and a bit sharp. Well spaced.
        public static readonly string[][] Snide = new string[][]
        {
            new string[] { "H:Still awake? Bold. Foolish, but bold." },
            new string[] { "H:Those dark rings under your eyes are not war paint." },
            new string[] { "H:I watched you hit the same tree four times. Four. Sleep." },
            new string[] { "H:Even the Greydwarfs nap. The Greydwarfs." },
            new string[] { "H:Your bed sent word. It misses you. I'm only the messenger." },
            new string[] { "H:Each day you don't sleep, a raven loses a feather. Look at me. LOOK AT ME." },
            new string[] { "H:It isn't a trap. Why would a bed be a trap? Lie down. Nothing will happen. Probably." },
            new string[] { "H:You know who never slew a troll? Someone who skipped sleep. Probably. I haven't checked." },
            new string[] { "H:I have counted your blinks. They are getting longer. Soon I win." },
        };

        // Later, properly cross. Not respectful any more.
        public static readonly string[][] Rude = new string[][]
        {
            new string[] { "H:Fine. Stay up. See if I care. ...I care. Go to bed." },
            new string[] { "H:You swing that axe like a seagull with a grudge." },
            new string[] { "H:I asked the Allfather about you. He sighed. Do you know how long a god sighs?" },
            new string[] { "H:BED. I am out of polite words and running low on rude ones." },
            new string[] { "H:This is no longer a suggestion. It is a raven's demand." },
            new string[] { "H:Somewhere a bed lies cold and lonely, and it's your fault." },
            new string[] { "H:What are you afraid of? Dreams? ...Don't answer that." },
            new string[] { "H:You smell like someone who hasn't slept. I'm a raven. I like that smell. Stop it anyway." },
        };

        // When it is truly dark, whatever the stage.
        public static readonly string[][] Night = new string[][]
        {
            new string[] { "H:The sun has gone to bed. Take the hint." },
            new string[] { "H:It's dark. Do you know what dark is for? It's for sleeping. That's its whole job." },
            new string[] { "H:Night. Stars. Crickets. Everything in this world is telling you something." },
        };

        /// <summary>
        /// Two single-line beats, both in the "H:" voice. Unlike BedTogether, no beat here has an
        /// "M:" line.
        /// </summary>
        public static readonly string[][] Bed = new string[][]
        {
            new string[] { "H:FINALLY. Sweet dreams, warrior. Mind the road." },
            new string[] { "H:Yes. Yes! Close your eyes. Don't think about running. Definitely don't dream of running." },
        };

        // Standing together at a bed, with nothing said about the sleeping.
        public static readonly string[][] BedTogether = new string[][]
        {
            new string[] { "M:It's lying down! Hugin, it's lying down!", "H:Don't. Move. Don't spook it." },
            new string[] { "M:Kraa! Is this the season finale?", "H:Shh! Sleep well, friend. Our dear, dear friend." },
        };

        // Radio plays.
        public static readonly string[][][] Episodes = new string[][][]
        {
            new string[][]
            {
                new string[] { "M:Kraa! Brother. Why are you shouting at that one?", "H:It won't sleep, Munin. A whole day now." },
                new string[] { "M:Have you tried asking nicely?", "H:I have tried EVERYTHING." },
                new string[] { "M:Have you tried asking rudely?", "H:...I'll admit that went better." },
                new string[] { "M:Kraa! I know this one. It's the one that hit a Troll with a club made of another club." },
                new string[] { "H:Munin is my lesser brother.", "M:Younger. YOUNGER brother." },
            },
            new string[][]
            {
                new string[] { "H:Welcome to Two Birds, One Stone, the only podcast in the tenth world.", "M:Kraa! And the only one with feathers." },
                new string[] { "M:Today's guest: a warrior who has never heard of a bed.", "H:Allegedly heard of. Never used." },
                new string[] { "H:A listener writes in: why won't it sleep?", "M:Great question, listener. We have no idea." },
                new string[] { "M:Theory one: it fears the dark.", "H:It once slept beside a burning fire. Theory rejected." },
                new string[] { "H:Theory two: it is secretly an owl.", "M:It has no feathers." },
                new string[] { "H:That's exactly what an owl would want us to think." },
                new string[] { "M:This episode was brought to you by Beds.", "H:Beds. You lie on them. Like this one should." },
                new string[] { "H:That's all for today.", "M:Like, subscribe, and LIE DOWN." },
            },
            new string[][]
            {
                new string[] { "M:Fun fact: the Allfather hasn't slept in a thousand years.", "H:And look how he turned out. One eye. Hangs off trees." },
                new string[] { "M:...Point taken." },
                new string[] { "H:Fun fact: a well-rested warrior carries half again as many stones.", "M:Is that true?" },
                new string[] { "H:It is now." },
                new string[] { "M:Fun fact: a Neck has never once been tired.", "H:Because it sleeps in a puddle all day. Learn from the Neck." },
                new string[] { "H:Fun fact: Bonemass has been resting for centuries.", "M:And look how strong he is! Be like Bonemass." },
                new string[] { "M:Hugin, I don't think we should tell it to be like Bonemass." },
            },
            new string[][]
            {
                new string[] { "H:Remember when you promised to sleep at sundown?", "M:It did promise. I heard it." },
                new string[] { "H:You don't remember? Hm. Memory is the first thing to go." },
                new string[] { "M:Kraa! Memory is MY department. And I don't remember you ever sleeping." },
                new string[] { "H:Have you noticed the trees getting taller?", "M:They aren't. That's the tiredness." },
                new string[] { "M:Your bed told us what you said about it.", "H:Something hurtful. We won't repeat it." },
                new string[] { "H:That deer just called you sleepy.", "M:I heard it too. Rude deer." },
                new string[] { "M:Wasn't it night just a moment ago?", "H:It was. You missed it. Again." },
            },
            new string[][]
            {
                new string[] { "M:In my day we got warriors to do sensible things. Like go and fight the Dvergr.", "H:That wasn't sensible, Munin." },
                new string[] { "M:Effective, though." },
                new string[] { "H:Maybe it needs a reason. Warrior: the Dvergr are asleep right now. All of them.", "M:Mocking you. In their sleep." },
                new string[] { "H:I'm the one who sits on the right shoulder.", "M:And I sit on the left. The good shoulder." },
                new string[] { "H:There is no good shoulder, Munin.", "M:Then why does he lean my way?" },
                new string[] { "M:When it dies, I still get the right eye.", "H:We agreed I'd get the right one if it died tired." },
                new string[] { "H:Fine. You take both eyes. I'll take the satisfaction of having been right." },
            },
            new string[][]
            {
                new string[] { "H:Munin and I are going to take a short break.", "M:A very short one. Don't do anything while we're gone." },
                new string[] { "~25" },
                new string[] { "H:...", "M:..." },
                new string[] { "~20" },
            },
            new string[][]
            {
                new string[] { "H:We're back! Did you miss us? You missed us.", "M:Kraa! It missed us." },
                new string[] { "M:We've been talking, and we've decided you're our best friend.", "H:Our very best friend. Our only friend, technically." },
                new string[] { "H:And best friends tell each other things.", "M:Like: you look awful. Go to sleep." },
                new string[] { "M:We made you something.", "H:It's a pillow. It's imaginary. Use a real one." },
                new string[] { "H:Best friends sleep at the same time, friend.", "M:We'll sleep when you sleep. Ravens' honour." },
                new string[] { "M:Hugin is asleep.", "H:I am NOT asleep. I'm resting my eye. Both of them." },
                new string[] { "H:You know what friends do? They go to bed when their friends ask them.", "M:Best friends do it the first time." },
            },
            new string[][]
            {
                new string[] { "M:What if we sing it to sleep?", "H:No." },
                new string[] { "M:Hush little warrior, don't say a word...", "H:Munin. Please." },
                new string[] { "M:...Allfather's gonna buy you a mead-hall bird...", "H:A bird?! Munin, that's us. He'd be buying US." },
                new string[] { "H:Counting sheep works. I've heard. There are no sheep. Count boars.", "M:One boar. Two boar. Kraa! Three boar..." },
                new string[] { "M:...forty boar. Forty-one...", "H:Is it working?" },
                new string[] { "M:It's chopping a tree.", "H:Of course it is." },
            },
            new string[][]
            {
                new string[] { "H:New plan. Warrior: whatever you do, DO NOT sleep.", "M:Yes. It is forbidden. Beds are very dangerous." },
                new string[] { "M:Only the bravest warriors dare to lie down.", "H:And you're not brave, are you? Are you?" },
                new string[] { "H:Is it working?", "M:It's looking at a mushroom." },
                new string[] { "H:Fine. FINE. Stay awake forever. Live in the woods. Become a Greydwarf.", "M:I'd watch that." },
            },
            new string[][]
            {
                new string[] { "M:Hugin, are we... the ones who are tired now?", "H:Speak for yourself." },
                new string[] { "H:I may have dozed off on a branch earlier.", "M:You fell off it." },
                new string[] { "M:That was the season finale of Two Birds, One Stone.", "H:We'll be back next season. It will be about the same thing." },
                new string[] { "H:Goodnight, friend. Take the hint.", "M:Kraa. Goodnight." },
            },
        };

        // Once there are no plays left, they stop arguing and start repeating themselves.
        public static readonly string[][] Reruns = new string[][]
        {
            new string[] { "H:This is a rerun. We ran out of episodes. You did this." },
            new string[] { "M:Previously on Two Birds, One Stone: it didn't sleep.", "H:And now, the thrilling continuation: it still doesn't." },
            new string[] { "H:I've started sleeping in shifts so one of us is always watching you.", "M:Kraa! My shift." },
            new string[] { "M:Do you think it knows that the bed is the square thing with the fur on it?", "H:I'll draw it a picture." },
            new string[] { "H:We've told the Allfather.", "M:He said 'who?'. But we told him." },
            new string[] { "M:Hugin bet me a fish you'd sleep tonight.", "H:Don't make me lose a fish, friend." },
        };

        // Dream lines. These carry no prefix and have no voice.
        public static readonly string[][] LaterDreams = new string[][]
        {
            new string[] { "You dream of the road again. It has missed you." },
            new string[] { "Two ravens argue somewhere far above. The road runs on beneath them." },
            new string[] { "The trees rush past like water. You know the way now." },
            new string[] { "A voice that is not your own: run, and do not stop. And then, quieter: get some rest." },
        };
    }
}
